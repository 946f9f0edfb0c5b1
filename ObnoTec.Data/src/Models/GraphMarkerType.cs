/*
 * Graph marker kinds; None is pinned at 999, the others implicitly 0 and 1.
 */
namespace ObnoTec.Models;

public enum GraphMarkerType
{
   Marker,
   Artifact,
   None = 999
}
