/*
 * Checks Keysyms.Plan, which turns text into batches of key steps. Find locates each character on
 * the keyboard, and spare key codes are bound for characters Find cannot reach at levels 0 or 1.
 */
using ObreZa.Core.Typing;

namespace ObreZa.Tests;

public class TypingTests
{
    // 'a' on key 38 at level 0, 'A' at level 1, 'ä' only at level 2 (so it needs a spare key).
    static (byte, int)? Find(uint keysym) => keysym switch
    {
        'a' => (38, 0),
        'A' => (38, 1),
        0xE4 => (48, 2),
        _ => null,
    };

    [Fact]
    public void TypesMappedKeysAndBindsOthersToSpareKeys()
    {
        // ä sits at level 2, so it is bound to spare key 200 once and reused. The flag is true
        // only for level-1 'A', and the newline adds no step.
        var batch = Assert.Single(Keysyms.Plan("aAä\nä", Find, [200, 201]));
        Assert.Equal(new Dictionary<byte, uint> { [200] = 0xE4 }, batch.Changes);
        Assert.Equal([new(38, false), new(38, true), new(200, false), new(200, false)], batch.Steps);
        Assert.Empty(Keysyms.Plan("\n\t", Find, []));
    }

    [Fact]
    public void SplitsIntoBatchesWhenTheSpareKeysRunOutAndThrowsWithoutAny()
    {
        // Three unbound characters share two spare keys, so γ moves to a second batch that rebinds
        // 200, with 'a' after it. With no spare keys Plan throws.
        var batches = Keysyms.Plan("αβγa", Find, [200, 201]);
        Assert.Equal(2, batches.Count);
        Assert.Equal(new Dictionary<byte, uint> { [200] = 0x010003B1, [201] = 0x010003B2 }, batches[0].Changes);
        Assert.Equal(new Dictionary<byte, uint> { [200] = 0x010003B3 }, batches[1].Changes);
        Assert.Equal([new(200, false), new(38, false)], batches[1].Steps);
        Assert.Throws<InvalidOperationException>(() => Keysyms.Plan("aα", Find, []));
    }
}
