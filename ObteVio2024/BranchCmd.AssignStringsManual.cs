using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace ObteVio
{
    public partial class BranchCmd
    {
        /// <summary>
        /// Manual string assignment: the user picks a device block, then selects the strings to
        /// assign to it, and repeats per block until Enter or Escape. Each selection is connected
        /// through AssignStringsToInverterByHandles in sequential order, which checks that the
        /// block is a placed device and that the strings fit its MPPT capacity; a rejected
        /// selection is reported and the loop goes on.
        /// </summary>
        private void AssignStringsManual(int stringsPerInverter, string blockType)
        {
            mWriter.WriteMessage($"\nSelect a {blockType} block, then select the strings to assign to it ({stringsPerInverter} per {blockType} by default).");
            int totalAssigned = 0;
            while (true)
            {
                EntityPickResult pick = mPrompt.GetEntity(new EntityPickOptions
                {
                    Message = $"\nSelect {blockType} block [or Enter to finish]: ",
                    AllowNone = true
                });
                // Enter, Escape or any other non-OK result ends manual picking.
                if (pick.Status != PromptResultStatus.OK)
                    break;

                SelectionResult selection = mPrompt.GetSelection(
                    new SelectionPromptOptions { MessageForAdding = $"\nSelect strings to assign to this {blockType}: " },
                    new[] { new TypedValue((int)DxfCode.Start, "LWPOLYLINE") });
                if (selection.Status != PromptResultStatus.OK || selection.ObjectIds.Length == 0)
                    continue;

                List<string> stringHandles = selection.ObjectIds.Select(id => id.Handle.ToString()).ToList();
                Dictionary<string, object> response = AssignStringsToInverterByHandles(
                    pick.ObjectId.Handle.ToString(), stringHandles, "Sequential");
                if (response.TryGetValue("success", out object ok) && ok is bool success && success)
                {
                    int assigned = (int)response["assigned"];
                    totalAssigned += assigned;
                    mWriter.WriteMessage($"\n{assigned} string(s) assigned to {blockType} {response["inverter_number"]} ({response["capacity_remaining"]} slot(s) left).");
                }
                else
                {
                    response.TryGetValue("error", out object error);
                    mWriter.WriteMessage($"\nStrings not assigned: {error ?? "the selection could not be assigned"}.");
                }
            }
            mWriter.WriteMessage($"\n{totalAssigned} string(s) assigned manually.");
        }
    }
}
