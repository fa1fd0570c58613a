// A small world to build in, as the game would hold it: ground, posts, the camera the hammer aims
// with and the local player, who places pieces the two-hit way through the game's own calls.
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace SolteDor.Tests;

static class World
{
    public static readonly Player Player;

    static World() => Player = Make();

    static Player Make()
    {
        _ = Host.Plugin;
        var ground = new GameObject("ground") { layer = LayerMask.NameToLayer("terrain") };
        BoxCollider box = ground.AddComponent<BoxCollider>();
        box.size = new Vector3(5000f, 1f, 5000f);
        box.center = new Vector3(0f, -0.5f, 0f);
        new GameObject("camera").AddComponent<GameCamera>();
        Player player = new GameObject("player").AddComponent<Player>();
        // The hud's first frame with the player, as when it spawns.
        Time.Advance(0.02f);
        return player;
    }

    /// <summary>A piece as the game places it: a copy of its prefab, turned about y.</summary>
    public static GameObject Build(string name, Vector3 at, float turn = 0f) =>
        Object.Instantiate(PrefabManager.Instance.GetPrefab(name), at, Quaternion.Euler(0f, turn, 0f));

    /// <summary>A 0.3 m post on the piece layer whose top is at the point.</summary>
    public static GameObject Post(Vector3 top, string layer = "piece")
    {
        var post = new GameObject("post") { layer = LayerMask.NameToLayer(layer) };
        post.transform.position = top;
        BoxCollider box = post.AddComponent<BoxCollider>();
        box.size = new Vector3(0.3f, top.y, 0.3f);
        box.center = new Vector3(0f, -top.y / 2f, 0f);
        return post;
    }

    /// <summary>Points the camera down at the point from half a metre back and two up.</summary>
    public static void Aim(Vector3 point)
    {
        Transform cam = GameCamera.instance.transform;
        cam.position = point + new Vector3(0f, 2f, -0.5f);
        cam.forward = point - cam.position;
    }

    /// <summary>Chooses the piece from the hammer's menu, and gives the player what it costs.</summary>
    public static Piece Select(string prefab)
    {
        Piece piece = PrefabManager.Instance.GetPrefab(prefab).GetComponent<Piece>();
        Player.SetSelectedPiece(piece);
        Player.m_inventory.AddRange(piece.m_resources.Select(r => new ItemDrop.ItemData { m_shared = r.m_resItem.m_itemData.m_shared, m_stack = r.m_amount }));
        return piece;
    }

    /// <summary>One hit of the hammer, as the player clicks; true when it built something.</summary>
    public static bool Hit()
    {
        int before = Resources.FindObjectsOfTypeAll<ZNetView>().Count(v => v.IsValid());
        ZInput.s_down.Add("Attack");
        Player.UpdatePlacement(true, 0.02f);
        ZInput.s_down.Remove("Attack");
        return Resources.FindObjectsOfTypeAll<ZNetView>().Count(v => v.IsValid()) > before;
    }

    /// <summary>Chooses the piece and hits once at a, which only sets the first end.</summary>
    public static void FirstEnd(string prefab, Vector3 a)
    {
        Select(prefab);
        Player.transform.position = a;
        Aim(a);
        Assert.False(Hit());
    }

    /// <summary>Hits once at a and once at b; the piece built, or null when the second hit is refused.</summary>
    public static T Place<T>(string prefab, Vector3 a, Vector3 b) where T : Object
    {
        FirstEnd(prefab, a);
        T[] before = Resources.FindObjectsOfTypeAll<T>();
        Aim(b);
        Player.UpdatePlacement(true, 0.02f);
        return Hit() ? Resources.FindObjectsOfTypeAll<T>().Except(before).Single() : null;
    }
}
