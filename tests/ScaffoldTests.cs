using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace SolteDor.Tests;

public class ScaffoldTests
{
    [Fact]
    public void CreateBuildsTheFrameFromTheStepladderWithCornerSnapPointsShiftedByOrigin()
    {
        GameObject prefab = World.Build(ScaffoldPiece.Name, Vector3.zero) ? PrefabManager.Instance.GetPrefab(ScaffoldPiece.Name) : null;
        Vector3[] snaps = prefab.GetComponentsInChildren<Transform>(true).Where(t => t.gameObject.CompareTag("snappoint")).Select(t => t.localPosition).ToArray();
        Assert.Equal(8, snaps.Length);
        Assert.Equal(new[] { -1.5f, 0.5f }, snaps.Select(p => p.x).Distinct().OrderBy(x => x));
        Assert.NotNull(prefab.transform.Find("frame/deck_collider"));
        Assert.Equal(new Vector3(0.43f, 1f, 0.93f), prefab.transform.Find("frame/post_0").localPosition + prefab.transform.Find("frame").localPosition);
        Assert.False(prefab.GetComponent<WearNTear>().m_supports);
        Assert.NotNull(prefab.GetComponent<Steady>());
        Assert.Equal("SolteDor_Scaffold_icon", prefab.GetComponent<Piece>().m_icon.name);
    }
}
