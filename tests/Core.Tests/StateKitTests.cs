using CALTADEX.StateKit;
using Xunit;

public class StateKitTests
{
    [Fact]
    public void StoreReducesThenNotifies()
    {
        var seen = new List<int>();
        var store = new Store<int, int>(1, (s, a) => s + a, seen.Add);
        store.Dispatch(2);
        store.Dispatch(3);
        Assert.Equal(6, store.State);
        Assert.Equal(new[] { 3, 6 }, seen);
    }

    [Fact]
    public void UndoListUndoesAndRedoes()
    {
        var u = new UndoList<string>();
        u.Push("a"); u.Push("b"); u.Push("c");
        Assert.Equal("b", u.Undo());
        Assert.Equal("a", u.Undo());
        Assert.False(u.CanUndo);
        Assert.Equal("b", u.Redo());
        u.Push("d");
        Assert.False(u.CanRedo);
        Assert.Equal("b", u.Undo());
    }
}
