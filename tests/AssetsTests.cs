using UnityEngine;
using Xunit;

namespace SolteDor.Tests;

public class AssetsTests
{
    [Fact]
    public void MeshesLoadFromTheAssetsBesideTheDllScaledAndSplitIntoTriangles()
    {
        _ = Host.Plugin;
        Mesh lever = Assets.LoadMesh("valgrind_lever", 2f);
        Assert.Equal(6, lever.triangles.Length);
        Assert.Equal(4, lever.vertices.Length);
        Assert.Equal(new Vector3(2, 2, 0), lever.bounds.max);
        Assert.Equal(Vector3.back, lever.normals[0]);
        Assert.Null(Assets.LoadMesh("no_such_mesh"));
    }
}
