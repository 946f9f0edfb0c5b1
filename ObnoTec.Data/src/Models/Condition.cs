/*
 * A named condition whose equality uses the id once it is nonzero, and the name while the id is
 * still zero.
 */
namespace ObnoTec.Models
{
    public class Condition : IPacketable
    {
        public long Id { get; set; }
        public string Name { get; set; }

        public bool IsNone => Name == "None";

        public override string ToString() => Name;
        public override bool Equals(object obj)
        {
            var b = obj as Condition;
            if (b == null)
                return false;
            return (Id != 0 && Id == b.Id) || (Id == 0 && Id == b.Id && Name == b.Name);
        }
        /// <summary>
        /// The hash follows the same id-or-name split as Equals.
        /// </summary>
        public override int GetHashCode() => Id != 0 ? Id.GetHashCode() : (Name?.GetHashCode() ?? 0);
    }
}
