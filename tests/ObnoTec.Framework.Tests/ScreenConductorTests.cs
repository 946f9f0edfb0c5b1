/*
 * Tests how ScreenConductor moves between screens. Setting ActiveScreen asks the current screen
 * CanClose, and if it agrees, deactivates it and activates the new one; a veto keeps the current
 * screen. A screen implementing IStackableScreen is pushed on top of the current one, with Parent
 * set to it. The test screens log each lifecycle call so the order can be checked.
 */
using ObnoTec.Framework;
using Xunit;

namespace ObnoTec.Framework.Tests;

public class ScreenConductorTests
{
    private class Shell : ScreenConductor { }

    private class Screen : ScreenViewModel
    {
        public bool AllowClose = true;
        public List<string> Log = new();
        public override void Activate() => Log.Add("activate");
        public override void Deactivate() => Log.Add("deactivate");
        public override bool CanClose() { Log.Add("canclose"); return AllowClose; }
    }

    private class Stacked : Screen, IStackableScreen
    {
        public IScreen Parent { get; set; }
    }

    [Fact]
    public void OpensScreensAndKeepsTheCurrentOneWhenItVetoesClosing()
    {
        var shell = new Shell();
        var a = new Screen();
        var b = new Screen { AllowClose = false };
        var c = new Screen();

        // The first screen has nothing before it, so no screen is asked.
        shell.ActiveScreen = a;
        shell.ActiveScreen = b;
        Assert.Same(b, shell.ActiveScreen);
        // a was activated, then asked, then deactivated when b opened.
        Assert.Equal(new[] { "activate", "canclose", "deactivate" }, a.Log);

        shell.ActiveScreen = c;
        // b vetoes, so c is neither activated nor asked.
        Assert.Same(b, shell.ActiveScreen);
        Assert.Empty(c.Log);

        // ignoreCanClose skips the veto, so b is deactivated even though AllowClose is false.
        shell.OpenScreen(c, ignoreCanClose: true);
        Assert.Same(c, shell.ActiveScreen);
        Assert.Equal("deactivate", b.Log.Last());
    }

    [Fact]
    public void StackedScreensPushWithoutAskingPopBackAndAskTheWholeChainBeforeLeaving()
    {
        var shell = new Shell();
        var root = new Screen();
        var child = new Stacked();
        shell.ActiveScreen = root;

        // Pushing a stackable screen only deactivates root; root is not asked CanClose.
        shell.ActiveScreen = child;
        Assert.Same(root, child.Parent);
        Assert.DoesNotContain("canclose", root.Log);
        Assert.Equal("deactivate", root.Log.Last());

        // Going back asks only the child and reactivates the parent.
        child.AllowClose = false;
        // Choosing the parent pops the child. Only the child is asked, and its veto keeps it
        // active.
        shell.ActiveScreen = root;
        Assert.Same(child, shell.ActiveScreen);
        child.AllowClose = true;
        shell.ActiveScreen = root;
        Assert.Same(root, shell.ActiveScreen);
        Assert.Equal("activate", root.Log.Last());

        // Leaving a stack for another screen asks every screen on it; the parent's veto holds.
        var other = new Screen();
        // Pushes child onto root again.
        shell.ActiveScreen = child;
        root.AllowClose = false;
        // Leaving the stack asks the child and then root. Root's veto keeps child active.
        shell.ActiveScreen = other;
        Assert.Same(child, shell.ActiveScreen);
        Assert.Contains("canclose", child.Log);
        Assert.Equal("canclose", root.Log.Last());
    }
}
