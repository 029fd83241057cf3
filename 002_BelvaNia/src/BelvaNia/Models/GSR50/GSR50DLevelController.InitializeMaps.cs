/*
 * Fills the controller's lookup fields: the reset commands, the self-audit error codes treated as
 * ignorable, and the mapping from note locations to cash unit positions. It also runs an optional
 * revalidation of processed notes. Each initializer assigns a new collection, so calling it again
 * drops earlier contents. The revalidation step sends a cash unit fill request only when
 * thickness-error revalidation is enabled and note verification returns true.
 */
using System.Collections.Generic;

namespace BelvaNia.Models.GSR50
{
    internal partial class GSR50DLevelController : DeviceControllerDLevelBase
    {
        private void InitializeResetComands()
        {
            resetCommands = new List<KnownCommands>();
            resetCommands.Add(KnownCommands.MR);
            resetCommands.Add(KnownCommands.JR);
            resetCommands.Add(KnownCommands.RJ);
            resetCommands.Add(KnownCommands.MJ);
            resetCommands.Add(KnownCommands.FP);
        }

        private void InitializeIgnorableSelfAuditErrors()
        {
            ignorableSAErrors = new List<ushort>();
            ignorableSAErrors.Add(0x4200);
            ignorableSAErrors.Add(0x4A00);
            ignorableSAErrors.Add(0x5200);
            ignorableSAErrors.Add(0x5A00);
            ignorableSAErrors.Add(0x6200);
            ignorableSAErrors.Add(0x6A00);
            ignorableSAErrors.Add(0x7200); 
        }

        private void InitializeLocationPositionMap()
        {
            // Dictionary.Add throws on a repeated key, so each location may appear only once. The
            // 14 entries pair DRM1 to DRM3 front and rear, three cassettes, three cash boxes and
            // two exception boxes; any other location has no entry.
            locationPositionMap = new Dictionary<NoteLocation, CashUnitPosition>();

            locationPositionMap.Add(NoteLocation.DRM1Front, CashUnitPosition.Stacker1F);
            locationPositionMap.Add(NoteLocation.DRM1Rear, CashUnitPosition.Stacker1R);
            locationPositionMap.Add(NoteLocation.DRM2Front, CashUnitPosition.Stacker2F);
            locationPositionMap.Add(NoteLocation.DRM2Rear, CashUnitPosition.Stacker2R);
            locationPositionMap.Add(NoteLocation.DRM3Front, CashUnitPosition.Stacker3F);
            locationPositionMap.Add(NoteLocation.DRM3Rear, CashUnitPosition.Stacker3R);

            locationPositionMap.Add(NoteLocation.Cassette1, CashUnitPosition.Cassette1);
            locationPositionMap.Add(NoteLocation.Cassette2, CashUnitPosition.Cassette2);
            locationPositionMap.Add(NoteLocation.Cassette3, CashUnitPosition.Cassette3);

            locationPositionMap.Add(NoteLocation.CashBox1, CashUnitPosition.CashBox1);
            locationPositionMap.Add(NoteLocation.CashBox2, CashUnitPosition.CashBox2);
            locationPositionMap.Add(NoteLocation.CashBox3, CashUnitPosition.CashBox3);

            locationPositionMap.Add(NoteLocation.ExceptionBox1, CashUnitPosition.ExceptBox1);
            locationPositionMap.Add(NoteLocation.ExceptionBox2, CashUnitPosition.ExceptBox2);
        }

        private void ExecuteCountRevalidation(CommandType cmdType)
        {
            // New lists are created on every run so results from an earlier revalidation never
            // carry over; when the setting is off they stay empty.
            deleted = new List<ProcessedNote>();
            replaced = new List<ProcessedNote>();

            // The && short-circuits, so VerifyProcessedNotes is skipped entirely when the setting
            // is off; passing by ref lets it fill or replace both lists.
            if (unitSettings.RevalidateThicknessErrors && (VerifyProcessedNotes(processedNotes, ref deleted, ref replaced)))
            {
                FillDeviceCashUnitsRequest(cmdType, null);
            }
        }
    }
}
