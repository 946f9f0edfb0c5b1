namespace ObnoTec;

/// <summary>Marks a repository; the key type of the repository locator.</summary>
public interface IRepository
{
}
