using Cross_platform.Game.Assets;
using Cross_platform.Game.Render;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Xunit;

namespace Cross_platform.Tests;

/// <summary>
/// Tests in one xUnit collection never run in parallel, so these tests take turns with the shared
/// graphics device.
/// </summary>
[Collection("Gpu")]
public sealed class RenderTests : IDisposable
{
    /// <summary>
    /// The pack folder sits under the real ModelLibrary.Root and is deleted after each test, so the
    /// name must not match a real pack.
    /// </summary>
    private const string Pack = "wv-render-test";
    private readonly GraphicsDevice _gd;
    private readonly string _dir = Path.Combine(ModelLibrary.Root, Pack);

    public RenderTests(UiGraphicsFixture gpu)
    {
        _gd = gpu.Device;
        Directory.CreateDirectory(_dir);
        WriteTriangle(Path.Combine(_dir, "Tri.gltf"));
    }

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// One red triangle in the XZ plane, counter-clockwise seen from above and without normals,
    /// on node "Body" (translated up 1) under "Root" (scaled 2), and a one-second clip "Wave".
    /// </summary>
    private static void WriteTriangle(string path)
    {
        // Buffer layout: 9 position floats take 36 bytes, 4 ushorts take 8 (to 44), 2 time floats
        // take 8 (to 52), and 8 rotation floats take 32, for 84 bytes in all, as in "byteLength".
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        foreach (var f in new float[] { 0, 0, 0, 0, 0, 1, 1, 0, 0 }) w.Write(f);   // 0: positions
        // Only three indices are real (bufferView 1 is 6 bytes). The fourth 0 pads to 44 so the
        // floats after it start 4-byte aligned.
        foreach (var i in new ushort[] { 0, 1, 2, 0 }) w.Write(i);                  // 36: indices (+pad)
        foreach (var f in new float[] { 0, 1 }) w.Write(f);                        // 44: times
        // Two (x, y, z, w) rotation keys, one for each time; the first is the identity.
        foreach (var f in new float[] { 0, 0, 0, 1, 0, 0.7071f, 0, 0.7071f }) w.Write(f); // 52: rotations
        string data = Convert.ToBase64String(ms.ToArray());
        // In glTF 2.0, componentType 5126 is FLOAT and 5123 is UNSIGNED_SHORT. The clip animates
        // Root (node 0), not the mesh node.
        File.WriteAllText(path, $$"""
        {
          "asset": { "version": "2.0" },
          "scene": 0, "scenes": [ { "nodes": [0] } ],
          "nodes": [ { "name": "Root", "scale": [2, 2, 2], "children": [1] },
                     { "name": "Body", "mesh": 0, "translation": [0, 1, 0] } ],
          "meshes": [ { "primitives": [ { "attributes": { "POSITION": 0 }, "indices": 1, "material": 0 } ] } ],
          "materials": [ { "name": "Red", "pbrMetallicRoughness": { "baseColorFactor": [1, 0, 0, 1] } } ],
          "animations": [ { "name": "Wave", "samplers": [ { "input": 2, "output": 3 } ],
                            "channels": [ { "sampler": 0, "target": { "node": 0, "path": "rotation" } } ] } ],
          "buffers": [ { "byteLength": 84, "uri": "data:application/octet-stream;base64,{{data}}" } ],
          "bufferViews": [ { "buffer": 0, "byteOffset": 0, "byteLength": 36 },
                           { "buffer": 0, "byteOffset": 36, "byteLength": 6 },
                           { "buffer": 0, "byteOffset": 44, "byteLength": 8 },
                           { "buffer": 0, "byteOffset": 52, "byteLength": 32 } ],
          "accessors": [ { "bufferView": 0, "componentType": 5126, "count": 3, "type": "VEC3" },
                         { "bufferView": 1, "componentType": 5123, "count": 3, "type": "SCALAR" },
                         { "bufferView": 2, "componentType": 5126, "count": 2, "type": "SCALAR" },
                         { "bufferView": 3, "componentType": 5126, "count": 2, "type": "VEC4" } ]
        }
        """);
    }

    /// <summary>
    /// Console.Out is process-wide. It is restored in finally so a failing assertion inside run
    /// cannot leave later output captured.
    /// </summary>
    private static string Capture(Action run)
    {
        var old = Console.Out;
        var sw = new StringWriter();
        Console.SetOut(sw);
        try { run(); }
        finally { Console.SetOut(old); }
        return sw.ToString();
    }

    [Fact]
    public void ModelLibrary_ResolvesEachKeyForm()
    {
        string gltf = Path.Combine(_dir, "Tri.gltf"), glb = Path.Combine(_dir, "Tri.glb");
        Assert.Equal(gltf, ModelLibrary.ResolvePath($"{Pack}/Tri"));
        Assert.Equal(gltf, ModelLibrary.ResolvePath($"{Pack}/Tri.gltf"));
        // An "@..." suffix does not pick a file; the key resolves as if the suffix were absent.
        Assert.Equal(gltf, ModelLibrary.ResolvePath($"{Pack}/Tri@mystic"));
        // An explicit extension is never swapped for another.
        Assert.Null(ModelLibrary.ResolvePath($"{Pack}/Tri.glb"));

        // A key without an extension prefers the .glb; one with an extension takes it as given.
        File.WriteAllBytes(glb, []);
        Assert.Equal(glb, ModelLibrary.ResolvePath($"{Pack}/Tri"));
        Assert.Equal(glb, ModelLibrary.ResolvePath($"{Pack}/Tri@mystic"));
        Assert.Equal(gltf, ModelLibrary.ResolvePath($"{Pack}/Tri.gltf"));
    }

    [Fact]
    public void ModelLibrary_FlattensFoundModelAtRestWithReversedWinding()
    {
        using var lib = new ModelLibrary(_gd);
        var tex = lib.GetTextured($"{Pack}/Tri");
        Assert.NotNull(tex);
        var part = Assert.Single(tex.Parts);
        Assert.Null(part.Texture);
        Assert.False(part.Cutout);

        // Node globals: Body's (0,1,0) offset, then Root's scale of 2.
        Assert.Equal(new[] { new Vector3(0, 2, 0), new Vector3(0, 2, 2), new Vector3(2, 2, 0) },
                     part.Vertices.Select(v => v.Position).ToArray());
        // Bounds cover the moved vertices: (0,0,1) plus Body's (0,1,0) is (0,1,1), and scaled by 2
        // it is (0,2,2).
        Assert.Equal(new BoundingBox(new Vector3(0, 2, 0), new Vector3(2, 2, 2)), tex.Bounds);
        // The file's 0,1,2 come back as 0,2,1: the winding is reversed.
        Assert.Equal(new[] { 0, 2, 1 }, part.Indices);
        // No normals in the file: made from the face, facing up.
        Assert.All(part.Vertices, v => Assert.Equal(Vector3.Up, v.Normal));
        Assert.All(part.Vertices, v => Assert.Equal(Color.Red, v.Color));
        // Static and textured lookups of one key return the same cached instance.
        Assert.Same(tex, lib.GetStatic($"{Pack}/Tri"));

        var anim = lib.GetAnimated($"{Pack}/Tri");
        Assert.NotNull(anim);
        Assert.True(anim.HasClip("Wave"));
        // The suffixed key shares the animated instance of the plain key.
        Assert.Same(anim, lib.GetAnimated($"{Pack}/Tri@mystic"));
    }

    [Fact]
    public void ModelLibrary_MissingModelIsNullLoggedOnceAndNotRetried()
    {
        using var lib = new ModelLibrary(_gd);
        string log = Capture(() =>
        {
            Assert.Null(lib.GetAnimated($"{Pack}/Gone"));
            Assert.Null(lib.GetTextured($"{Pack}/Gone"));
            Assert.Null(lib.GetAnimated($"{Pack}/Gone@mystic"));
        });
        // Three lookups of one missing key, with and without a suffix, give a single log line.
        Assert.Single(log.Split('\n'), l => l.Contains("missing model"));

        // The miss is cached: a file that turns up later is not read by this library.
        File.Copy(Path.Combine(_dir, "Tri.gltf"), Path.Combine(_dir, "Gone.gltf"));
        Assert.Null(lib.GetAnimated($"{Pack}/Gone"));
        Assert.Null(lib.GetStatic($"{Pack}/Gone"));
    }

    [Fact]
    public void ModelDump_PrintsStructure_OrSaysTheFileIsMissing()
    {
        string dump = Capture(() => ModelDump.Run($"{Pack}/Tri"));
        Assert.Contains(Path.Combine(_dir, "Tri.gltf"), dump);
        // Line endings are stripped of '\r' so the "\n" in the pattern also matches Windows
        // output.
        Assert.Matches(@"\[0\] Root\s*\n\s+\[1\] Body\s+mesh 0", dump.Replace("\r", ""));
        Assert.Contains("3 vertices, 1 triangles, material 0", dump);
        Assert.Contains("[0] Red", dump);
        // The clip length of 1 s comes from the last time key.
        Assert.Matches(@"Wave\s+1 s\s+1 channels", dump);
        Assert.Contains("Bounds: min (0, 2, 0)  max (2, 2, 2)", dump);

        string missing = Capture(() => ModelDump.Run($"{Pack}/Gone"));
        Assert.Contains($"No model file for \"{Pack}/Gone\"", missing);
        Assert.DoesNotContain("Nodes", missing);
    }

    [Fact]
    public void GltfModel_LoadsAFileWithoutMeshes_AndKeepsADataUriImagesBytes()
    {
        string path = Path.Combine(_dir, "Clips.gltf");
        File.WriteAllText(path, $$"""
        { "asset": { "version": "2.0" }, "nodes": [ { "name": "Root" } ],
          "images": [ { "uri": "data:image/png;base64,{{Convert.ToBase64String([1, 2, 3])}}" }, { "uri": "skin%20a.png" } ] }
        """);
        var m = GltfModel.Load(path);
        Assert.Empty(m.Meshes);
        // An image given as a data URI has no path and keeps its decoded bytes.
        Assert.Null(m.Images[0].path);
        Assert.Equal(new byte[] { 1, 2, 3 }, m.Images[0].pngBytes);
        // A relative image URI is percent-decoded ("%20" becomes a space) and resolved against the
        // glTF file's folder.
        Assert.Equal(Path.Combine(_dir, "skin a.png"), m.Images[1].path);
    }

    [Fact]
    public void Lighting_Apply_CarriesSunFillAndFog()
    {
        using var fx = new BasicEffect(_gd);
        var light = new Lighting
        {
            Ambient = new Vector3(0.1f, 0.2f, 0.3f),
            SunDirection = Vector3.Down, SunColor = new Vector3(0.9f, 0.8f, 0.7f),
            FillDirection = Vector3.Left, FillColor = new Vector3(0.2f, 0.25f, 0.3f),
            FogEnabled = true, FogColor = new Vector3(0.5f, 0.6f, 0.7f), FogStart = 12f, FogEnd = 34f,
        };
        light.Apply(fx);
        Assert.Equal(light.Ambient, fx.AmbientLightColor);
        Assert.True(fx.DirectionalLight0.Enabled);
        Assert.Equal(Vector3.Down, fx.DirectionalLight0.Direction);
        Assert.Equal(light.SunColor, fx.DirectionalLight0.DiffuseColor);
        Assert.True(fx.DirectionalLight1.Enabled);
        Assert.Equal(Vector3.Left, fx.DirectionalLight1.Direction);
        Assert.Equal(light.FillColor, fx.DirectionalLight1.DiffuseColor);
        // Only sun and fill are used, so the third directional light stays off.
        Assert.False(fx.DirectionalLight2.Enabled);
        Assert.True(fx.FogEnabled);
        Assert.Equal(light.FogColor, fx.FogColor);
        Assert.Equal((12f, 34f), (fx.FogStart, fx.FogEnd));

        // The light is shared: switching its fog off reaches the next Apply.
        light.FogEnabled = false;
        light.Apply(fx);
        Assert.False(fx.FogEnabled);
    }
}
