using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace SolteDor
{
	/// <summary>
	/// The build menu's tag rows. The mannequin stance pieces get a Mannequins header of their own,
	/// which opens into one entry per body and kind of stance.
	/// </summary>
	[HarmonyPatch]
	internal static class MannequinMenu
	{
		// A value the game's own tags never take, carrying the Mannequins header.
		private const int Header = 1000;
		/// <summary>
		/// An entry's index is body * 2 plus 1 for emotes. Tags 1001 to 1004 follow this order, so
		/// m_body must be 0 or 1.
		/// </summary>
		private static readonly string[] Labels =
		{
			"$soltedor_menu_ask_poses",
			"$soltedor_menu_ask_emotes",
			"$soltedor_menu_embla_poses",
			"$soltedor_menu_embla_emotes",
		};
		/// <summary>
		/// Only lists that got the header have their tag names replaced.
		/// </summary>
		private static readonly HashSet<ByUsagePieceList> s_lists = new HashSet<ByUsagePieceList>();

		/// <summary>
		/// The lists whose Mannequins header sits right after another mod's tab.
		/// </summary>
		private static readonly HashSet<ByUsagePieceList> s_nested = new HashSet<ByUsagePieceList>();

		/// <summary>
		/// A shared buffer, cleared before every return so it holds no pieces between calls.
		/// </summary>
		private static readonly List<Piece> s_scratch = new List<Piece>();

		/// <summary>
		/// The index of the first tag past the game's own, and not one of ours, that lists a piece
		/// carrying Swag, or -1.
		/// </summary>
		private static int ModTabIndex(ByUsagePieceList list, PieceTable pieceTable)
		{
			for (int i = 0; i < list.m_availableTags.Count; i++)
			{
				int tag = list.m_availableTags[i];
				// Tags below the usage tag count are the game's own.
				if (tag < list.m_usageTags.Length || IsOurs(tag))
				{
					continue;
				}
				s_scratch.Clear();
				list.GetAvailablePiecesWithTag(tag, pieceTable, s_scratch);
				foreach (Piece listed in s_scratch)
				{
					if (listed != null && listed.GetComponent<Swag>() != null)
					{
						s_scratch.Clear();
						return i;
					}
				}
			}
			s_scratch.Clear();
			return -1;
		}

		private static bool IsOurs(int tag)
		{
			// The header and its four entries, 1000 to 1004.
			return tag >= Header && tag <= Header + Labels.Length;
		}

		private static MannequinPose PoseOf(Piece piece)
		{
			return piece != null ? piece.GetComponent<MannequinPose>() : null;
		}

		private static bool InEntry(MannequinPose pose, int tag)
		{
			if (pose == null)
			{
				return false;
			}
			if (tag == Header)
			{
				return true;
			}
			// Tag 1004 gives entry 3: body 1, emotes.
			int entry = tag - Header - 1;
			return pose.m_body == entry / 2 && (pose.m_emote >= 0) == (entry % 2 == 1);
		}

		/// <summary>
		/// Adds the Mannequins header, and its entries while it is open, to lists that hold a
		/// mannequin: after another mod's tab where there is one, otherwise at the end.
		/// </summary>
		[HarmonyPatch(typeof(ByUsagePieceList), nameof(ByUsagePieceList.UpdateAvailableTags))]
		[HarmonyPostfix]
		[HarmonyPriority(Priority.Low)]
		private static void UpdateAvailableTags_Postfix(ByUsagePieceList __instance, PieceTable pieceTable)
		{
			// A list without a table or without a mannequin is forgotten, so its tags keep their
			// own names.
			if (pieceTable == null)
			{
				s_lists.Remove(__instance);
				return;
			}
			bool[] present = new bool[Labels.Length];
			bool any = false;
			foreach (Piece piece in pieceTable.m_availablePieces)
			{
				MannequinPose pose = PoseOf(piece);
				if (pose == null)
				{
					continue;
				}
				any = true;
				present[pose.m_body * 2 + (pose.m_emote >= 0 ? 1 : 0)] = true;
			}
			if (!any)
			{
				s_lists.Remove(__instance);
				return;
			}
			s_lists.Add(__instance);
			// The stance icons are made once the menu lists a mannequin.
			MannequinPieces.EnsureEmoteIcons();

			// Entries are listed only while the header is open, and only for kinds that have a
			// piece.
			List<int> entry = new List<int> { Header };
			if (s_open)
			{
				for (int i = 0; i < Labels.Length; i++)
				{
					if (present[i])
					{
						entry.Add(Header + 1 + i);
					}
				}
			}
			// Low priority lets other postfixes add their tabs first, so the header can go right
			// after one of them.
			int mod = ModTabIndex(__instance, pieceTable);
			if (mod >= 0)
			{
				s_nested.Add(__instance);
				__instance.m_availableTags.InsertRange(mod + 1, entry);
			}
			else
			{
				s_nested.Remove(__instance);
				__instance.m_availableTags.AddRange(entry);
			}
		}

		/// <summary>
		/// Names the header and its entries.
		/// </summary>
		[HarmonyPatch(typeof(ByUsagePieceList), nameof(ByUsagePieceList.GetTagDisplayName))]
		[HarmonyPrefix]
		[HarmonyPriority(Priority.High)]
		private static bool GetTagDisplayName_Prefix(ByUsagePieceList __instance, int index, ref string __result)
		{
			if (!s_lists.Contains(__instance) || index < 0 || index >= __instance.m_availableTags.Count)
			{
				return true;
			}
			int tag = __instance.m_availableTags[index];
			if (!IsOurs(tag))
			{
				return true;
			}
			// The entries indent past the header, and both indent further when nested.
			string indent = s_nested.Contains(__instance) ? "     " : string.Empty;
			// The plus or minus sign shows whether the header is open.
			__result = tag == Header
				? indent + "<b>" + (s_open ? "- " : "+ ") + Localization.instance.Localize("$soltedor_menu_mannequins") + "</b>"
				: indent + "     " + Localization.instance.Localize(Labels[tag - Header - 1]);
			return false;
		}

		/// <summary>
		/// The header lists every mannequin, each entry those of its body and kind.
		/// </summary>
		[HarmonyPatch(typeof(ByUsagePieceList), nameof(ByUsagePieceList.GetAvailablePiecesWithTag))]
		[HarmonyPrefix]
		[HarmonyPriority(Priority.High)]
		private static bool GetAvailablePiecesWithTag_Prefix(ByUsagePieceList __instance, int tagId, PieceTable pieceTable, IList<Piece> resultOut)
		{
			// Returning false skips the game's own listing for our tags.
			if (!IsOurs(tagId) || pieceTable == null)
			{
				return true;
			}
			foreach (Piece piece in pieceTable.m_availablePieces)
			{
				// The repair and remove pieces stay in every entry.
				if (piece.m_repairPiece || piece.m_removePiece || InEntry(PoseOf(piece), tagId))
				{
					resultOut.Add(piece);
				}
			}
			return false;
		}

		/// <summary>
		/// The mannequins sit only in their own entries, and are taken out of every other tag.
		/// </summary>
		[HarmonyPatch(typeof(ByUsagePieceList), nameof(ByUsagePieceList.GetAvailablePiecesWithTag))]
		[HarmonyPostfix]
		[HarmonyPriority(Priority.Last)]
		private static void GetAvailablePiecesWithTag_Postfix(int tagId, IList<Piece> resultOut)
		{
			// Last priority removes mannequins after every other postfix has added pieces.
			if (tagId == -1 || IsOurs(tagId) || resultOut == null)
			{
				return;
			}
			// The loop runs backwards so RemoveAt does not skip the next piece.
			for (int i = resultOut.Count - 1; i >= 0; i--)
			{
				if (PoseOf(resultOut[i]) != null)
				{
					resultOut.RemoveAt(i);
				}
			}
		}

		/// <summary>
		/// Selecting one of our tags opens the header, selecting any other closes it; a change asks
		/// for a redraw.
		/// </summary>
		[HarmonyPatch(typeof(BuildUi), nameof(BuildUi.OnSelectTag))]
		[HarmonyPostfix]
		private static void OnSelectTag_Postfix(BuildUi __instance, int tagId)
		{
			if (tagId == -10)
			{
				return;
			}
			bool isOurs = IsOurs(tagId);
			// Only a change of state asks for a rebuild; moving between our own tags does not.
			if (isOurs != s_open)
			{
				s_open = isOurs;
				s_redrawPending = true;
			}
		}

		private static bool s_open;
		private static bool s_redrawPending;

		/// <summary>
		/// Applied on the frame after the selection: the tag buttons are rebuilt and the current
		/// tag's button selected again.
		/// </summary>
		[HarmonyPatch(typeof(BuildUi), nameof(BuildUi.Update))]
		[HarmonyPostfix]
		private static void BuildUi_Update_Postfix(BuildUi __instance)
		{
			if (!s_redrawPending)
			{
				return;
			}
			// Cleared before the try, so a failed or skipped redraw is not retried every frame.
			s_redrawPending = false;
			try
			{
				if (!__instance.gameObject.activeInHierarchy)
				{
					return;
				}
				__instance.UpdateTagButtons(true);
				__instance.ConfigureButtonNavigation();
				// The current tag's button is selected again, because the buttons have been
				// rebuilt.
				if (__instance.TryGetTagButtonById(__instance.m_currentTagId, out BuildUiTagButton button) && button != null)
				{
					button.GetComponent<Selectable>()?.Select();
				}
			}
			catch (System.Exception exception)
			{
				Debug.LogWarning($"[SolteDor] Build menu Mannequins entry redraw failed: {exception}");
			}
		}
	}
}
