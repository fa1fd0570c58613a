// Stand-in for the game's screen overlay and build menu: the hud holding the build menu and the
// piece description, the piece table of a tool, the menu's tag rows (pieces listed by usage) and
// their buttons. The host opens the hud's menu by activating it, which refreshes its tag buttons,
// and picks a tag through OnSelectTag.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public BuildUi m_buildUi;
    public TMP_Text m_pieceDescription;

    /// <summary>The hud makes its build menu, closed, with the piece description in it.</summary>
    void Awake()
    {
        instance = this;
        var menu = new GameObject("BuildHud", typeof(RectTransform));
        menu.SetActive(false);
        menu.transform.SetParent(transform, false);
        m_buildUi = menu.AddComponent<BuildUi>();
        m_pieceDescription = new GameObject("PieceDescription", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
        m_pieceDescription.transform.SetParent(menu.transform, false);
    }

    public static bool IsPieceSelectionVisible() => instance && instance.m_buildUi && instance.m_buildUi.gameObject.activeInHierarchy;

    /// <summary>The overlay's frame; what it shows is set by the host.</summary>
    public void Update() { }
}

/// <summary>Texts that follow the language; the game fills them.</summary>
public class Localize : MonoBehaviour { }

public class ButtonSfx : MonoBehaviour
{
    public GameObject m_sfxPrefab;
}

public class Heightmap : MonoBehaviour { }

/// <summary>A tool's pieces, and those the player may build now.</summary>
public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new();
    public List<Piece> m_availablePieces = new();

    /// <summary>Every piece is known in this stand-in.</summary>
    public void UpdateAvailable()
    {
        m_availablePieces.Clear();
        foreach (GameObject go in m_pieces) { if (go && go.GetComponent<Piece>()) { m_availablePieces.Add(go.GetComponent<Piece>()); } }
    }
}

/// <summary>The build menu's tag rows: the game's usage tags that some available piece carries.</summary>
public class ByUsagePieceList
{
    public string[] m_usageTags = ["$tag_building", "$tag_furniture", "$tag_misc"];
    public List<int> m_availableTags = new();

    public void UpdateAvailableTags(PieceTable pieceTable)
    {
        m_availableTags.Clear();
        if (pieceTable == null) { return; }
        for (int tag = 0; tag < m_usageTags.Length; tag++)
        {
            if (pieceTable.m_availablePieces.Exists(p => (p.m_usage & 1 << tag) != 0)) { m_availableTags.Add(tag); }
        }
    }

    public string GetTagDisplayName(int index) => Localization.instance.Localize(m_usageTags[m_availableTags[index]]);

    /// <summary>The available pieces under the tag; -1 lists them all.</summary>
    public void GetAvailablePiecesWithTag(int tagId, PieceTable pieceTable, IList<Piece> resultOut)
    {
        foreach (Piece p in pieceTable.m_availablePieces)
        {
            if (tagId == -1 || (p.m_usage & 1 << tagId) != 0) { resultOut.Add(p); }
        }
    }
}

public class BuildUiTagButton : MonoBehaviour
{
    public int m_tagId;
    public string m_label = "";
}

/// <summary>The build menu: a button per tag row of the tool's table, and the tag chosen.</summary>
public class BuildUi : MonoBehaviour
{
    public ByUsagePieceList m_pieceList = new();
    public PieceTable m_pieceTable;
    public int m_currentTagId = -1;
    readonly Dictionary<int, BuildUiTagButton> buttons = new();

    public void OnSelectTag(int tagId) => m_currentTagId = tagId;

    /// <summary>Opening the menu lists its tag rows again.</summary>
    void OnEnable() => UpdateTagButtons(true);

    /// <summary>The menu's frame; choosing is done through OnSelectTag.</summary>
    public void Update() { }

    /// <summary>Lists the tag rows again and makes one button each, named by the row.</summary>
    public void UpdateTagButtons(bool force)
    {
        foreach (BuildUiTagButton old in buttons.Values) { Destroy(old.gameObject); }
        buttons.Clear();
        m_pieceList.UpdateAvailableTags(m_pieceTable);
        for (int i = 0; i < m_pieceList.m_availableTags.Count; i++)
        {
            var go = new GameObject("tag" + i, typeof(RectTransform), typeof(Button));
            go.transform.SetParent(transform, false);
            BuildUiTagButton button = go.AddComponent<BuildUiTagButton>();
            button.m_tagId = m_pieceList.m_availableTags[i];
            button.m_label = m_pieceList.GetTagDisplayName(i);
            buttons[button.m_tagId] = button;
        }
    }

    public void ConfigureButtonNavigation() { }

    public bool TryGetTagButtonById(int id, out BuildUiTagButton button) => buttons.TryGetValue(id, out button);
}
