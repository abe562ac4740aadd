/*
 * Builds tiny scenes through the test host, runs frames, and checks each component's output
 * against values worked out in the test: UI line meshes, transform rotations, dropdown text,
 * renderer states, a quaternion buffer and an FPS string. Most tests set fields on an inactive
 * root before activating it. `Normal` and `QuadIndices` give the expected geometry and index
 * order. Every test ends by asserting that no script exceptions were logged.
 */
using System.Collections.Generic;
using Player;
using SYVEVO;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>Lines (UGUILine, UIMeshLine) and small components run in tiny scenes by the host.</summary>
public class ComponentTests : EngineTest
{
    /// <summary>An inactive scene root: fields are set on its components before Activate, as a saved scene holds them.</summary>
    static GameObject Root(string name) => Scene.Child(null, name, active: false);

    /// <summary>Left normal of segment a->b.</summary>
    static Vector3 Normal(Vector3 a, Vector3 b)
    {
        // Turns the unit direction 90° counterclockwise in XY. For a=(0,0), b=(10,0) it gives
        // d=(1,0) and a normal of (0,1,0). The result has length 1, so callers scale it to half
        // the thickness.
        Vector3 d = (b - a).normalized;
        return new Vector3(-d.y, d.x, 0);
    }

    /// <summary>
    /// Each quad uses four consecutive vertices ordered p0-n, p0+n, p1-n, p1+n. Its two triangles
    /// share the b..b+3 diagonal. For quads=2 this yields 0,1,3,3,2,0,4,5,7,7,6,4.
    /// </summary>
    static int[] QuadIndices(int quads)
    {
        var list = new List<int>();
        for (int b = 0; b < quads * 4; b += 4) list.AddRange(new[] { b, b + 1, b + 3, b + 3, b + 2, b });
        return list.ToArray();
    }

    [Fact]
    public void UGUILineDrawsSegmentQuadsAndPointMarks()
    {
        var line = Scene.Add<UGUILine>(null, "Line");
        // Thickness 2 puts the quad edges 1 unit either side of the line. With pointWidth 1 the
        // test expects marks reaching 1 unit each way from the point.
        line.thickness = 2;
        line.pointWidth = 1;
        line.color = Color.red;
        line.points = new[] { new Vector2(0, 0), new Vector2(10, 0), new Vector2(10, 10) };
        line.pointColors = new[] { Color.green, Color.blue, Color.yellow };

        VertexHelper vh = Host.UIMesh(line);
        // Per segment: its quad (line colour) then the mark of its start point (that point's colour).
        // The last point gets no mark: the marks go with the segments.
        Assert.Equal(16, vh.currentVertCount);
        // Two segments with eight vertices each give the 16 vertices, and the index list treats
        // the quads and marks alike as four quads.
        var idx = new List<int>();
        vh.GetIndices(idx);
        Assert.Equal(QuadIndices(4), idx.ToArray());
        var v = new UIVertex();
        for (int k = 0; k < 2; k++)
        {
            Vector3 p0 = line.points[k], p1 = line.points[k + 1], n = Normal(p0, p1);
            Vector3[] quad = { p0 - n, p0 + n, p1 - n, p1 + n };   // half the thickness either side
            Vector3[] mark = { p0 + new Vector3(-1, -1), p0 + new Vector3(-1, 1), p0 + new Vector3(1, -1), p0 + new Vector3(1, 1) };
            for (int i = 0; i < 4; i++)
            {
                // Segment k's quad is at vertices 8k..8k+3 and its mark at 8k+4..8k+7. For the
                // second segment (10,0)->(10,10) the normal is (-1,0,0), so its quad starts at
                // (11,0) then (9,0).
                vh.PopulateUIVertex(ref v, 8 * k + i);
                Near(quad[i], v.position);
                Assert.Equal((Color32)Color.red, v.color);
                vh.PopulateUIVertex(ref v, 8 * k + 4 + i);
                Near(mark[i], v.position);
                Assert.Equal((Color32)line.pointColors[k], v.color);
            }
        }

        // Too few point colours: all marks white. Fewer than 2 points: nothing.
        line.pointColors = new[] { Color.green };
        vh = Host.UIMesh(line);
        // Vertex 12 is 8·1+4, the first vertex of the second segment's mark.
        vh.PopulateUIVertex(ref v, 12);
        Assert.Equal((Color32)Color.white, v.color);
        line.points = new[] { new Vector2(3, 3) };
        // A single point forms no segment.
        Assert.Equal(0, Host.UIMesh(line).currentVertCount);
        AssertNoScriptExceptions();
    }

    [Fact]
    public void UIMeshLineBuildsQuadsAroundSegments()
    {
        var line = Scene.Add<UIMeshLine>(null, "MeshLine");
        line.thickness = 4;
        line.color = new Color(0, 1, 1, 1);
        // The component reports false for 0 and 1 points. Four points give three segments, hence
        // the 12 vertices checked below.
        Assert.False(line.InitializeLine(1));
        Assert.False(line.InitializeLine(0));
        Assert.True(line.InitializeLine(4));

        // The mesh is read back from the CanvasRenderer, so this checks what InitializeLine itself
        // pushed.
        Mesh mesh = line.GetComponent<CanvasRenderer>().GetMesh();
        Assert.Equal(12, mesh.vertices.Length);
        Assert.Equal(QuadIndices(3), mesh.triangles);
        Assert.All(mesh.colors, c => Assert.Equal(line.color, c));

        // The points array is edited in place, and UpdateMesh rebuilds from it. With thickness 4
        // the offset is the normal times 2. For (0,0)->(3,4), d=(0.6,0.8) and the offset is
        // (-1.6,1.2), so the first vertex is (1.6,-1.2).
        line.points[0] = new Vector3(0, 0);
        line.points[1] = new Vector3(3, 4);
        line.points[2] = new Vector3(3, -2);
        line.points[3] = new Vector3(-5, -2);
        line.UpdateMesh();
        Vector3[] verts = line.GetComponent<CanvasRenderer>().GetMesh().vertices;
        for (int k = 0; k < 3; k++)
        {
            Vector3 p0 = line.points[k], p1 = line.points[k + 1], n = Normal(p0, p1) * 2;
            Near(p0 - n, verts[4 * k]);
            Near(p0 + n, verts[4 * k + 1]);
            Near(p1 - n, verts[4 * k + 2]);
            Near(p1 + n, verts[4 * k + 3]);
        }
        AssertNoScriptExceptions();
    }

    [Fact]
    public void DropdownSampleShowsValuesOrError()
    {
        // The root stays inactive so the private fields can be filled before the sample's start-up
        // code runs.
        var root = Root("Canvas");
        var sample = root.AddComponent<TMPro.Examples.DropdownSample>();
        var text = Scene.Text(root, "Text");
        var plain = Scene.Dropdown(root, "Dropdown");
        var withPh = Scene.Dropdown(root, "DropdownWithPlaceholder");
        foreach (var dd in new[] { plain, withPh })
            dd.options = new List<TMP_Dropdown.OptionData> { new TMP_Dropdown.OptionData("A"), new TMP_Dropdown.OptionData("B"), new TMP_Dropdown.OptionData("C") };
        Scene.Set(withPh, "m_Placeholder", Scene.Text(withPh.gameObject, "Placeholder", "Pick one"));
        // A value of -1 leaves the placeholder dropdown with no selection, so the first click must
        // show the error.
        Scene.Set(withPh, "m_Value", -1);
        Scene.Set(sample, "text", text);
        Scene.Set(sample, "dropdownWithoutPlaceholder", plain);
        Scene.Set(sample, "dropdownWithPlaceholder", withPh);
        var button = Scene.Button(root, "Button", "Submit");
        button.onClick.AddListener(sample.OnButtonClick);
        root.SetActive(true);
        // One step lets the activated components start before the clicks.
        Host.Step();

        Assert.True(Host.Click(button.gameObject));
        Assert.Equal("Error: Please make a selection", text.text);
        // Picking indices 1 and 2 makes the message list those indices in the order of the two
        // dropdowns.
        Assert.True(Host.Pick(plain.gameObject, 1));
        Assert.True(Host.Pick(withPh.gameObject, 2));
        Host.Click(button.gameObject);
        Assert.Equal("Selected values:\n1 - 2", text.text);
        AssertNoScriptExceptions();
    }

    [Fact]
    public void LocalAlignTestKeepsTargetsAtSourceTimesStartOffset()
    {
        var root = Root("Align");
        var align = root.AddComponent<LocalAlignTest>();
        var targets = new Transform[3];
        var sources = new Transform[3];
        var offsets = new Quaternion[3];
        for (int i = 0; i < 3; i++)
        {
            targets[i] = Scene.Child(root, "target" + i).transform;
            sources[i] = Scene.Child(root, "source" + i).transform;
            // Each pair gets a different offset so that mixing up the fields would fail.
            offsets[i] = Quaternion.Euler(10 * (i + 1), 20, -30 * i);
            targets[i].localRotation = offsets[i];
            sources[i].localRotation = Quaternion.Euler(0, 45 * (i + 1), 15);
        }
        align.src1 = targets[0]; align.src2 = sources[0];
        align.src11 = targets[1]; align.src22 = sources[1];
        align.src111 = targets[2]; align.src222 = sources[2];
        root.SetActive(true);

        // The first frame checks the start state. Then the sources are turned, and the next frame
        // must keep applying the offsets captured at start rather than recomputed ones.
        for (int frame = 0; frame < 2; frame++)
        {
            Host.Step();
            for (int i = 0; i < 3; i++) Near(sources[i].localRotation * offsets[i], targets[i].localRotation);
            for (int i = 0; i < 3; i++) sources[i].localRotation = Quaternion.Euler(70, -20 * i, 5);
        }
        AssertNoScriptExceptions();
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void VrmHandObjectsTurnsHandToGivenAxes(bool left)
    {
        var root = Root("VrmHand");
        var hands = root.AddComponent<VrmHandObjects>();
        var body = Scene.Child(root, "Body");
        // The parent is turned 30° about Y so that world and local rotations differ, and the
        // checks work in world space.
        body.transform.rotation = Quaternion.Euler(0, 30, 0);
        hands.leftHandTr = Scene.Child(body, "LeftHand").transform;
        hands.rightHandTr = Scene.Child(body, "RightHand").transform;
        hands.leftHandTr.localRotation = Quaternion.Euler(10, 0, 80);
        hands.rightHandTr.localRotation = Quaternion.Euler(-10, 0, -80);
        root.SetActive(true);
        Transform hand = left ? hands.leftHandTr : hands.rightHandTr;
        Transform other = left ? hands.rightHandTr : hands.leftHandTr;
        Quaternion rest = hand.rotation, otherRest = other.rotation;

        // Finger axis at rest: -X for the left hand, +X for the right; thumb axis +Z (rest-pose world axes).
        Vector3 finger = new Vector3(0, -1, 0), thumb = new Vector3(1, 1, 0);
        hands.MappingHandRotation(left, finger, thumb);
        // Removing the rest rotation leaves the world turn applied by the call. It must carry the
        // rest finger axis onto the requested finger direction.
        Quaternion turn = hand.rotation * Quaternion.Inverse(rest);
        Near(finger, turn * (left ? -Vector3.right : Vector3.right));
        Near(new Vector3(1, 0, 0), turn * Vector3.forward);   // the thumb's part at right angles to the finger
        // Only the named hand may move.
        Near(otherRest, other.rotation);
        AssertNoScriptExceptions();
    }

    [Fact]
    public void TestMuteGivesTurnSinceStart()
    {
        var go = new GameObject("Mute");
        Quaternion start = Quaternion.Euler(10, 20, 30);
        go.transform.rotation = start;
        var mute = go.AddComponent<SYVEVOTestMute>();
        // The first step runs start-up, which records the start rotation. With no change the
        // buffer holds the identity (1,0,0,0).
        Host.Step();
        float[] q = mute.GetDeltaQ();
        for (int i = 0; i < 4; i++) Assert.Equal(i == 0 ? 1f : 0f, q[i], 4);

        Vector3 axis = new Vector3(1, 2, 3).normalized;
        // The turn is pre-multiplied, so it is a world-frame turn of 60°. Its quaternion has cos
        // 30° ≈ 0.866 and sin 30° = 0.5.
        go.transform.rotation = AngleAxis(60, axis) * start;
        Host.Step();
        // The world turn since Start, in SYVEVO layout w, x, z, -y.
        float s = System.MathF.Sin(30 * Mathf.Deg2Rad), c = System.MathF.Cos(30 * Mathf.Deg2Rad);
        float[] expected = { c, axis.x * s, axis.z * s, -axis.y * s };
        for (int i = 0; i < 4; i++) Assert.Equal(expected[i], q[i], 4);   // same buffer, refilled
        AssertNoScriptExceptions();
    }

    [Fact]
    public void ShowJointAxisTogglesRenderersUnderItsRoots()
    {
        var root = Root("Axis");
        var show = root.AddComponent<EXMShowJointAxis>();
        var own = root.AddComponent<MeshRenderer>();
        var a = Scene.Child(root, "A");
        var b = Scene.Child(null, "B");
        // B is not under the component's object but is listed, and A2 sits two levels below A, so
        // toggling must reach listed roots and their whole subtrees.
        var under = new[] { a.AddComponent<MeshRenderer>(), Scene.Child(Scene.Child(a, "A1"), "A2").AddComponent<MeshRenderer>(), b.AddComponent<MeshRenderer>() };
        show.showStartGOs = new[] { a, b };
        var noRoots = Root("AxisAll");
        var showAll = noRoots.AddComponent<EXMShowJointAxis>();
        var all = Scene.Child(noRoots, "C").AddComponent<MeshRenderer>();
        root.SetActive(true);
        noRoots.SetActive(true);

        // With bShowGeo at its default, the first step leaves every renderer on.
        Host.Step();
        Assert.All(under, r => Assert.True(r.enabled));
        show.bShowGeo = false;
        showAll.bShowGeo = false;
        Host.Step();
        Assert.All(under, r => Assert.False(r.enabled));
        Assert.True(own.enabled);      // not under the listed roots
        Assert.False(all.enabled);     // no roots listed: under the object itself
        show.bShowGeo = true;
        Host.Step();
        Assert.All(under, r => Assert.True(r.enabled));
        AssertNoScriptExceptions();
    }

    [Fact]
    public void ManagerFpsCounterShows60At60Hz()
    {
        var mgr = new GameObject("SYVEVOManager").AddComponent<SYVEVOManager>();
        mgr.bShowFPS = true;
        // Ten frames at the default 60 Hz step.
        Host.Run(10);
        Assert.Equal("FPS : ", mgr.getFPSString());   // refreshed only after 11 frames
        Host.Step();
        Assert.Equal("FPS : 60", mgr.getFPSString());
        // Eleven frames at 30 Hz fill a new counting window, so the string drops to 30.
        Host.Run(11, 1f / 30);
        Assert.Equal("FPS : 30", mgr.getFPSString());
        AssertNoScriptExceptions();
    }
}
