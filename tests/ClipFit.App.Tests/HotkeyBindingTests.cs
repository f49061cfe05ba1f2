/*
 * Checks the text shown for hotkey bindings.
 */
using ClipFit.App.Models;

namespace ClipFit.App.Tests;

public class HotkeyBindingTests
{
    [Fact]
    public void DisplayText_lists_modifiers_in_fixed_order_then_the_key()
    {
        // The modifier flags are combined out of order, yet the text reads Ctrl+Shift+Alt before
        // the key.
        var binding = new HotkeyBinding { Modifiers = 0x0004 | 0x0001 | 0x0002, VirtualKey = 0x77 };

        Assert.Equal("Ctrl+Shift+Alt+F8", binding.DisplayText());
        Assert.Equal("F7", HotkeyBinding.PauseResumeDefault().DisplayText());
        // A zero key reads Disabled even on an enabled binding.
        Assert.Equal("Disabled", new HotkeyBinding { Enabled = true, VirtualKey = 0 }.DisplayText());
    }
}
