/*
 * Graph view model over a new, empty Graph, with no behavior of its own.
 */
using System.Linq.Expressions;
using ObnoTec.Framework;
using ObnoTec.Models;
using ObnoTec.ViewModels.Helpers;

namespace ObnoTec.ViewModels
{
    public class EmptyGraphViewModel : GraphViewModel
    {
        public EmptyGraphViewModel() : base(new Graph())
        {
        }
    }
}
