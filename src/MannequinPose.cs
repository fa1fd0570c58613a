using System;
using UnityEngine;

namespace SolteDor;

/// <summary>
/// Gives an armour stand its stance, or plays an emote on it with the
/// player's animator and freezes the body once the emote is halfway through
/// or a timeout has passed.
/// </summary>
public sealed class MannequinPose : MonoBehaviour
{
    /// <summary>Emotes values from here on are not played on a stand.</summary>
    internal const int EmoteLimit = 25;

    /// <summary>The Emotes value whose animator parameter is held as a bool rather than triggered.</summary>
    private const int HeldEmote = 1;

    /// <summary>0 for the male body, 1 for the female.</summary>
    public int m_body;

    /// <summary>Seconds after which the emote freezes whatever its progress.</summary>
    private const float EmoteTimeout = 6f;

    /// <summary>Which Pose animator parameter this piece sets, or -1 for an emote.</summary>
    public int m_standPose = -1;

    /// <summary>Emote this piece plays, or -1 for a stance.</summary>
    public int m_emote = -1;

    private ArmorStand? m_stand;
    private Animator? m_animator;

    /// <summary>The body's own controller, put back when the emote ends.</summary>
    private RuntimeAnimatorController? m_standController;

    private bool m_emoteOn;
    private bool m_frozen;
    private float m_start;

    /// <summary>
    /// Start runs on ghosts and prefabs as well as placed stands.
    /// </summary>
    private void Start()
    {
        m_stand = GetComponent<ArmorStand>();
        m_animator = m_stand != null ? m_stand.m_poseAnimator : null;
        if (m_animator == null)
        {
            enabled = false;
            return;
        }
        ZNetView? view = m_stand!.m_nview;
        // A placed stand takes its pose from the ZDO written in its Awake prefix. Anything else,
        // such as a placement ghost, sets the stance on the animator directly.
        bool attached = view != null && view.IsValid();
        if (!attached && m_standPose >= 0)
        {
            m_animator.SetInteger("Pose", m_standPose);
        }
        // A placed stand reads its emote from the ZDO, which EndEmote clears to -1. An unplaced
        // one uses the piece's own value.
        int emote = attached ? view!.GetZDO().GetInt(MannequinPieces.EmoteKey, -1) : m_emote;
        // Disabled so Update never runs for stances or for failed emotes.
        if (emote < 0 || !StartEmote(emote))
        {
            enabled = false;
        }
    }

    /// <summary>The player controller's animator, held by the body during an emote.</summary>
    private static RuntimeAnimatorController? PlayerController()
    {
        ZNetScene? scene = ZNetScene.instance;
        GameObject? prefab = scene != null ? scene.GetPrefab("Player") : null;
        Animator? animator = prefab != null ? prefab.GetComponentInChildren<Animator>(true) : null;
        return animator != null ? animator.runtimeAnimatorController : null;
    }

    /// <summary>
    /// Swaps in the player's animator controller and fires the emote's
    /// trigger, or holds its bool for the looping one. Animation events are
    /// off and the animator always animates. False where the player's
    /// controller is missing or the emote can't be played.
    /// </summary>
    private bool StartEmote(int emote)
    {
        RuntimeAnimatorController? controller = PlayerController();
        // Negative emotes are filtered out in Start. Values from EmoteLimit up are refused here.
        if (controller == null || emote >= EmoteLimit)
        {
            return false;
        }
        // The body's controller is kept so EndEmote can put it back.
        m_standController = m_animator!.runtimeAnimatorController;
        m_animator.runtimeAnimatorController = controller;
        m_animator.fireEvents = false;
        // Keeps animating off screen, so the emote still reaches its freeze point.
        m_animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        m_animator.SetBool("wakeup", false);
        m_animator.SetBool("onGround", true);
        // The trigger is "emote_" plus the enum name in lower case.
        string trigger = "emote_" + ((Emotes)emote).ToString().ToLowerInvariant();
        if (emote == HeldEmote)
        {
            m_animator.SetBool(trigger, true);
        }
        else
        {
            m_animator.SetTrigger(trigger);
        }
        m_emoteOn = true;
        m_frozen = false;
        // The timeout is measured from here.
        m_start = Time.time;
        return true;
    }

    private static readonly int EmoteTag = Animator.StringToHash("emote");

    /// <summary>Freezes the body once the emote is halfway through or has timed out.</summary>
    private void Update()
    {
        if (!m_emoteOn || m_frozen || m_animator == null)
        {
            enabled = false;
            return;
        }
        // Freezes at 6 seconds even if no emote-tagged state is ever seen.
        if (Time.time - m_start < EmoteTimeout && !EmoteHalfway())
        {
            return;
        }
        Freeze();
        enabled = false;
    }

    /// <summary>
    /// Whether any layer plays a state tagged as an emote past its halfway
    /// point.
    /// </summary>
    private bool EmoteHalfway()
    {
        for (int layer = 0; layer < m_animator!.layerCount; layer++)
        {
            AnimatorStateInfo info = m_animator.GetCurrentAnimatorStateInfo(layer);
            // A looping state passes 1 after its first loop, so it still counts.
            if (info.tagHash == EmoteTag && info.normalizedTime >= 0.5f)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Disables the animator and keeps every bone where the last frame left
    /// it.
    /// </summary>
    private void Freeze()
    {
        // This includes the animator's own transform.
        Transform[] bones = m_animator!.GetComponentsInChildren<Transform>(true);
        Vector3[] position = new Vector3[bones.Length];
        Quaternion[] rotation = new Quaternion[bones.Length];
        Vector3[] scale = new Vector3[bones.Length];
        for (int i = 0; i < bones.Length; i++)
        {
            position[i] = bones[i].localPosition;
            rotation[i] = bones[i].localRotation;
            scale[i] = bones[i].localScale;
        }
        // Bones are read before and written after disabling, so they end in the last frame's pose
        // whatever disabling does to them.
        m_animator.enabled = false;
        for (int i = 0; i < bones.Length; i++)
        {
            bones[i].localPosition = position[i];
            bones[i].localRotation = rotation[i];
            bones[i].localScale = scale[i];
        }
        m_frozen = true;
    }

    /// <summary>Called from the armour stand's SetPose as the pose changes.</summary>
    public void EndEmote()
    {
        // Does nothing for stances or once the emote has ended.
        if (!m_emoteOn || m_animator == null)
        {
            return;
        }
        m_emoteOn = false;
        m_frozen = false;
        enabled = false;
        // Re-enabled whether frozen or not, so the stand's controller drives the pose again.
        m_animator.enabled = true;
        if (m_standController != null)
        {
            m_animator.runtimeAnimatorController = m_standController;
        }
        // The stored emote is cleared so it doesn't play again when the stand
        // loads.
        ZNetView? view = m_stand != null ? m_stand.m_nview : null;
        // Only the owner writes to the ZDO.
        if (view != null && view.IsValid() && view.IsOwner())
        {
            view.GetZDO().Set(MannequinPieces.EmoteKey, -1);
        }
    }
}
