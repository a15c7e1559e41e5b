using System.Windows.Forms;
using Xunit;

public class HotkeyTests
{
    [Fact]
    public void ParseReadsModifiersAndKey()
    {
        uint mod, vk;
        Assert.True(Hotkey.Parse("ctrl + shift + r", out mod, out vk));
        Assert.Equal(Native.MOD_CTRL | Native.MOD_SHIFT, mod);
        Assert.Equal((uint)Keys.R, vk);
    }
}
