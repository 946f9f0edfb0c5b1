/*
 * Closing a stacked screen reopens its parent through Show.Screen, which pops back to it.
 */
namespace ObnoTec.Framework {
    public abstract class StackableScreenViewModel : ScreenViewModel, IStackableScreen {
        public IScreen Parent { get; set; }

        public override void Close() {
            Show.Screen( Parent );
        }
    }
}
