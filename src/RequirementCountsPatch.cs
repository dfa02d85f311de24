/*
 * After SetupRequirement returns true and the display setting is on, rewrites the row's amount
 * text to show the player's own count and the nearby-container count separately.
 */
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace RenveZo
{
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.SetupRequirement))]
    internal static class RequirementCountsPatch
    {
        /// <summary>
        /// Runs after the named patch and at lowest priority, so it edits the final text.
        /// </summary>
        [HarmonyAfter("maximods.valheim.multicraft")]
        [HarmonyPriority(Priority.Last)]
        static void Postfix(Transform elementRoot, Piece.Requirement req, bool __result)
        {
            if (!__result || !RenveZoPlugin.ShowCounts.Value || req?.m_resItem == null)
                return;
            if (!CraftFromContainers.TryGetCounts(req.m_resItem.m_itemData.m_shared.m_name,
                out var inInventory, out var inChests))
                return;

            var amountText = elementRoot.Find("res_amount")?.GetComponent<TMP_Text>();
            if (amountText == null)
                return;
            var t = amountText.text ?? "";
            var slash = t.IndexOf('/');
            // With a slash, the part before it is kept: "3/12" with 4 carried and 8 in chests
            // becomes "3/4+8"; without one, "3" becomes "3 (4+8)".
            amountText.text = slash > 0
                ? $"{t.Substring(0, slash)}/{inInventory}+{inChests}"
                : $"{t} ({inInventory}+{inChests})";
        }
    }
}
