/*
 * Drives the mod frame by frame through the World helper, with typed text, keys and clicks. The
 * tests then check the built sign parts, the hint and menu labels, the saved words and colour
 * channel, and the save file. Each test builds a new World, and later steps depend on the text and
 * state left by earlier frames in that test.
 */
using Il2CppScheduleOne;
using UnityEngine;
using WoodKit;
using Xunit;

namespace NeonSigns.Tests;

public class NeonSignTests
{
    [Fact]
    public void NewSignReadsOpenInPink()
    {
        var p = new World().Place();
        var back = World.Part(p, "NeonBack");
        // The default OPEN sign has a 0.9344 by 0.44 plate that is 0.024 deep.
        Assert.Equal(0.9344f, back.localScale.x, 3);
        Assert.Equal(0.44f, back.localScale.y, 3);
        Assert.Equal(0.024f, back.localScale.z, 3);
        Assert.NotNull(back.gameObject.GetComponent<Collider>());
        Assert.NotEmpty(World.Part(p, "NeonTubes").gameObject.GetComponent<MeshFilter>()!.sharedMesh!.vertices);
        Assert.Equal(NeonSign.Colors[0].Color, World.Glow(p).color);
        Assert.Equal(2.93f, World.Glow(p).range, 2);
        Assert.Equal(0.45f, World.Part(p, "NeonGlow").localPosition.z, 3);
    }

    [Fact]
    public void PlacedSignIsRecordedInTheSaveFile()
    {
        var p = new World().Place();
        Assert.Contains(p, Placement.All);
        // The sign is expected 2 units in front of a camera at the origin looking along +z.
        Assert.Equal(2f, p.Go!.transform.position.z);
        Assert.Contains("\"Id\":\"ns_neonsign\"", File.ReadAllText(Placement.SavePath));
    }

    [Fact]
    public void SignShowsItsOwnWordsAndColour()
    {
        var w = new World();
        var p = w.Place();
        var q = Placement.Place("ns_neonsign", new Vector3(3f, 1.6f, 2f))!;
        (p.Text, p.Channel, q.Text) = ("hi\nthere\ndropped", 5, "HI\nTHERE");
        w.Frame();
        Assert.Equal(0.812f, World.Part(p, "NeonBack").localScale.y, 3);
        Assert.Equal(NeonSign.Colors[5].Color, World.Glow(p).color);
        int Vertices(Placement.Placed s) => World.Part(s, "NeonTubes").gameObject.GetComponent<MeshFilter>()!.sharedMesh!.vertices.Length;
        Assert.Equal(Vertices(q), Vertices(p));

        (p.Text, q.Text) = ("A~B", "A B");
        w.Frame();
        Assert.Equal(World.Part(q, "NeonBack").localScale.x, World.Part(p, "NeonBack").localScale.x);
    }

    [Fact]
    public void RebuildsOnlyWhenWhatIsDrawnChanges()
    {
        var w = new World();
        var p = w.Place();
        w.Frame();
        var tubes = World.Part(p, "NeonTubes");
        // Channel 9 wraps to 0 and blank text falls back to OPEN, so the drawn sign is unchanged
        // and the tubes object must stay.
        p.Channel = 9;
        p.Text = "  ";
        w.Frame();
        Assert.Same(tubes, World.Part(p, "NeonTubes"));
        var mesh = tubes.gameObject.GetComponent<MeshFilter>()!.sharedMesh!;
        p.Text = "HI";
        w.Frame();
        Assert.NotSame(tubes, World.Part(p, "NeonTubes"));
        // A rebuild destroys the old mesh as well as replacing the tubes object.
        Assert.True(mesh.destroyed);
    }

    [Fact]
    public void LookingAtASignDrawsItsHint()
    {
        var w = new World();
        w.Place();
        Assert.Contains("Neon sign: \"OPEN\"    [E] Change the words or colour    [Hold Right Click] Pick up", w.Frame());
        // Moving the camera 0.6 to the side takes the sign out of aim, so no hint is drawn.
        Camera.main!.transform.position = new Vector3(0.6f, 1.6f, 0f);
        Assert.Empty(w.Frame());
    }

    [Fact]
    public void ViewKeyOpensTheMenu()
    {
        var w = new World();
        w.Place();
        Assert.DoesNotContain(w.Frame(keys: "E"), l => l.StartsWith("Neon sign:"));
        Assert.True(NeonSign.Open);
        // The E press that opens the menu is consumed, so it reads as not pressed afterwards.
        Assert.False(InputUtil.Down(KeyCode.E));
        Assert.True(GameInput.IsTyping);
        Assert.True(Cursor.visible);
    }

    [Fact]
    public void TypingEditsTheWordsAndEnterSaves()
    {
        var w = new World();
        var p = w.Place();
        w.Frame(keys: "E");
        // The test expects an Enter on the first frame after opening to leave the menu open.
        w.Frame("\n");
        Assert.True(NeonSign.Open);
        // From OPEN, four backspaces clear the text, then ab, a backspace and c leave ac.
        // Shift+Enter adds a line, and x~ drops the ~, so saving gives AC and X in upper case.
        w.Frame("\b\b\b\bab\bc");
        w.Frame("\n", "+LeftShift");
        w.Frame("x~");
        w.Frame("\n");
        Assert.False(NeonSign.Open);
        Assert.Equal("AC\nX", p.Text);
    }

    [Theory]
    [InlineData("ABCDEFGHIJKLMNOPQRST", "", "ABCDEFGHIJKLMNOP")]
    [InlineData("A\nB\nC", "+LeftShift", "A\nBC")]
    [InlineData("\nA", "+LeftShift", "A")]
    public void TypingKeepsToTwoLinesOfSixteen(string typed, string keys, string saved)
    {
        var w = new World();
        var p = w.Place();
        w.OpenMenu();
        // Four backspaces clear the default OPEN before typing.
        w.Frame("\b\b\b\b");
        w.Frame(typed, keys);
        w.Frame("\n");
        Assert.Equal(saved, p.Text);
    }

    [Fact]
    public void WithoutInputStringKeysArePolledWithUsShiftedSymbols()
    {
        var w = new World();
        var p = w.Place();
        // With inputString throwing, typing comes from polled key codes instead.
        Input.LegacyDisabled = true;
        w.OpenMenu();
        w.Frame(keys: "+LeftShift Alpha1 H");
        w.Frame(keys: "Backspace");
        w.Frame(keys: "Alpha1");
        w.Frame(keys: "Return");
        Assert.Equal("OPENH1", p.Text);
    }

    [Fact]
    public void MenuShowsPreviewSwatchesAndButtons()
    {
        var w = new World();
        w.Place();
        w.OpenMenu();
        w.Frame("<");
        var labels = w.Frame(click: World.Aqua);
        Assert.Contains("NEON SIGN", labels);
        Assert.Contains(labels, l => l.StartsWith("Type your words (up to 2 lines of 16)"));
        Assert.Contains(labels, l => l.StartsWith("OPEN♥"));
        Assert.Contains("Aqua", labels);
        Assert.DoesNotContain("Pink", labels);
        Assert.Contains("Save (Enter)", labels);
        Assert.Contains("Cancel (Esc)", labels);
    }

    [Fact]
    public void SaveStoresWordsAndColourAndLogsThem()
    {
        var w = new World();
        var p = w.Place();
        w.OpenMenu();
        w.Frame("\b\b\b\bhi");
        w.Frame("\n", "+LeftShift");
        w.Frame("there ");
        w.Frame(click: World.Aqua);
        w.Frame(click: World.Save);
        Assert.False(NeonSign.Open);
        // Channel 5 is aqua, and the trailing space of "there " is dropped from the saved text.
        Assert.Equal(("HI\nTHERE", 5), (p.Text, p.Channel));
        Assert.Contains("[NeonSigns] Neon sign: \"HI/THERE\" in aqua.", w.Log.ToString());
        Assert.Contains("\"Channel\":5,\"Text\":\"HI\\nTHERE\"", File.ReadAllText(Placement.SavePath));
        Assert.Equal(NeonSign.Colors[5].Color, World.Glow(p).color);
    }

    [Fact]
    public void EscapeKeepsTheWordsAndABlankSaveGivesOpen()
    {
        var w = new World();
        var p = w.Place();
        w.OpenMenu();
        w.Frame("\b\b\b\bNEW");
        // Escape closes without saving, so the text stays null and the sign keeps its default.
        w.Frame(keys: "Escape");
        Assert.False(NeonSign.Open);
        Assert.Null(p.Text);
        w.OpenMenu();
        // A blank save stores OPEN, as Clean gives for blank text.
        w.Frame("\b\b\b\b \n");
        Assert.Equal("OPEN", p.Text);
    }

    [Fact]
    public void SavedSignsComeBackWithTheNextScene()
    {
        var w = new World();
        var p = w.Place();
        (p.Text, p.Channel) = ("HI", 3);
        // The record is written before the scene reloads, and the reload builds a new Placed
        // object from it.
        Placement.UpdateRecord(p);
        w.Mod.OnSceneWasInitialized(1, "Main");
        w.Frame();
        var back = Assert.Single(Placement.All);
        Assert.NotSame(p, back);
        Assert.Equal(("HI", 3), (back.Text, back.Channel));
        Assert.Equal(NeonSign.Colors[3].Color, World.Glow(back).color);
    }

    [Theory]
    [InlineData("arrest")]
    [InlineData("sleep")]
    [InlineData("die")]
    [InlineData("gone")]
    public void MenuClosesWithoutSavingWhenThePlayerIsOut(string what)
    {
        var w = new World();
        var p = w.Place();
        w.OpenMenu();
        w.Frame("\b\bXY");
        if (what == "arrest") w.Player.IsArrested = true;
        if (what == "sleep") w.Player.IsSleeping = true;
        if (what == "die") w.Player.Health.IsAlive = false;
        if (what == "gone") Placement.Remove(p);
        w.Frame("\n");
        Assert.False(NeonSign.Open);
        // Closing because the player is out must also release the input suppression.
        Assert.False(InputUtil.Suppressed);
        Assert.Null(p.Text);
    }

    [Fact]
    public void HoldingRightClickPicksTheSignUp()
    {
        var w = new World();
        var p = w.Place();
        var go = p.Go!;
        // At 0.1 s per frame, four held frames are short of the 0.5 s hold and seven are enough.
        for (int i = 0; i < 4; i++) w.Frame(keys: "+Mouse1");
        Assert.NotNull(p.Go);
        for (int i = 0; i < 3; i++) w.Frame(keys: "+Mouse1");
        Assert.Null(p.Go);
        Assert.True(go.destroyed);
        Assert.Empty(Placement.All);
        // Removing the only sign leaves an empty array in the save file.
        Assert.Equal("[]", File.ReadAllText(Placement.SavePath));
    }

    [Fact]
    public void PublicRules()
    {
        Assert.Equal("OPEN", NeonSign.Clean(null));
        Assert.Equal("OPEN", NeonSign.Clean(" \n"));
        Assert.Equal("hi", NeonSign.Clean("hi"));
        // Colour indexes wrap over nine colours: -1 gives 8 and 9 gives 0.
        Assert.Equal(8, NeonSign.ColorIndex(-1));
        Assert.Equal(0, NeonSign.ColorIndex(9));
        Assert.Equal(4, NeonSign.ColorIndex(4));
        Assert.True(NeonSign.CanShow('a'));
        Assert.True(NeonSign.CanShow(' '));
        Assert.False(NeonSign.CanShow('~'));
    }
}
