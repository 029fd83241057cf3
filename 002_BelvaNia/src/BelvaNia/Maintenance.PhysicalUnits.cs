/*
 * Turns per-unit physical cash-unit structures into tab-separated text rows and appends them to a
 * caller's list of decoded lines. For each method, the outer list holds one entry per column, and
 * each entry's inner list holds the physical units in that column. Output is grouped by row
 * position: for every index i up to the longest inner list, one labelled line per field gathers
 * the i-th unit of every entry, separated by tabs. Shorter lists contribute an empty cell, so
 * columns stay aligned. AppendCIMPhysical reads cash-in structures and AppendCDMPhysical reads
 * dispenser structures, with slightly different field sets.
 */
namespace BelvaNia
{
    using Microsoft.PointOfService;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Management;
    using System.Resources;
    using System.ServiceProcess;
    using System.Text;
    using System.Linq;
    using System.Xml.Serialization;
    using System.Xml.Schema;
    using static WFSImplementation.WFSCDM;
    using static WFSImplementation.WFSCIM;

    public partial class Maintenance : IMaintenance
    {
        /// <summary>
        /// Appends the cash-in physical-unit table to lstDecoded, twelve lines per row index; the
        /// first line carries names from physicalUnitNames and the rest carry fields read by member
        /// name through Utilities.GetStructureMemberValue.
        /// </summary>
        private void AppendCIMPhysical(List<KeyValuePair<UInt16, List<WFSCIMPHCU>>> unitPhysicals, List<KeyValuePair<UInt16, List<string>>> physicalUnitNames, ref List<string> lstDecoded)
        {
            // The number of row blocks is the longest inner list, e.g. entries holding 3, 1 and 2
            // units give maxCount 3; an empty outer list gives 0 instead of letting Max throw on
            // an empty sequence.
            int maxCount = unitPhysicals.Count > 0 ? unitPhysicals.Select(n => n.Value.Count).Max() : 0;

            // With no units at all, nothing is appended, not even the Position line.
            if (maxCount > 0)
            {
                // Each array slot starts as null and is built by repeated concatenation; C# treats
                // null as empty in string +=, so the first append needs no initialisation.
                string[] posString = new string[maxCount];
                string[] usUnitIDString = new string[maxCount];
                string[] ulCountString = new string[maxCount];
                string[] ulCashInCountString = new string[maxCount];
                string[] ulInitialCountString = new string[maxCount];
                string[] ulDispensedCountString = new string[maxCount];
                string[] ulPresentedCountString = new string[maxCount];
                string[] ulRetractedCountString = new string[maxCount];
                string[] ulRejectCountString = new string[maxCount];
                string[] ulMaximumString = new string[maxCount];
                string[] usPStatusString = new string[maxCount];
                string[] bHardwareSensorsString = new string[maxCount];

                // Fills the Position line from the name lists, one tab-prefixed cell per entry;
                // only indices below maxCount are read, so names beyond the longest unit list are
                // not shown.
                foreach (var namelist in physicalUnitNames)
                {
                    for (int i = 0; i < maxCount; ++i)
                    {
                        if (i < namelist.Value.Count)
                        {
                            posString[i] += String.Format("\t{0}", namelist.Value[i]);
                        }
                        else
                        {
                            // A bare tab keeps later cells in their column when this entry has
                            // fewer names than maxCount.
                            posString[i] += "\t";
                        }
                    }
                }

                // Walks the entries in outer-list order, so cell k in every field line belongs to
                // entry k, matching the order used for the Position line.
                foreach (var item in unitPhysicals)
                {
                    for (int i = 0; i < maxCount; ++i)
                    {
                        if (i < item.Value.Count)
                        {
                            var unit = item.Value[i];


                            // The unit ID is a byte array decoded as ASCII with embedded NUL
                            // characters removed, so a zero-padded ID prints as just its text.
                            usUnitIDString[i] += String.Format("\t{0}", Encoding.ASCII.GetString(Utilities.GetStructureMemberValue<byte[]>(unit, "cUnitID")).Replace("\0", string.Empty));
                            // The raw numeric status is turned back into its WFS_CIM_STATE name by
                            // parsing its decimal string as that enum type.
                            usPStatusString[i] += String.Format("\t{0}", Enum.Parse(typeof(WFS_CIM_STATE), Utilities.GetStructureMemberValue<UInt16>(unit, "usPStatus").ToString()));
                            ulCountString[i] += String.Format("\t{0}", Utilities.GetStructureMemberValue<UInt32>(unit, "ulCount"));
                            ulCashInCountString[i] += String.Format("\t{0}", Utilities.GetStructureMemberValue<UInt32>(unit, "ulCashInCount"));
                            ulInitialCountString[i] += String.Format("\t{0}", Utilities.GetStructureMemberValue<UInt32>(unit, "ulInitialCount"));
                            ulDispensedCountString[i] += String.Format("\t{0}", Utilities.GetStructureMemberValue<UInt32>(unit, "ulDispensedCount"));
                            ulPresentedCountString[i] += String.Format("\t{0}", Utilities.GetStructureMemberValue<UInt32>(unit, "ulPresentedCount"));
                            ulRetractedCountString[i] += String.Format("\t{0}", Utilities.GetStructureMemberValue<UInt32>(unit, "ulRetractedCount"));
                            ulRejectCountString[i] += String.Format("\t{0}", Utilities.GetStructureMemberValue<UInt32>(unit, "ulRejectCount"));
                            ulMaximumString[i] += String.Format("\t{0}", Utilities.GetStructureMemberValue<UInt32>(unit, "ulMaximum"));
                            // This flag is read as an int and printed as a number, not as true or
                            // false.
                            bHardwareSensorsString[i] += String.Format("\t{0}", Utilities.GetStructureMemberValue<int>(unit, "bHardwareSensors"));
                        }
                        else
                        {
                            // Pads every field line with an empty cell when this entry has no unit
                            // at index i. With two entries holding 2 and 1 units, the ulCount line
                            // for i = 1 becomes tab, count, tab, and the trailing empty cell stays
                            // under the second column.
                            usUnitIDString[i] += "\t";
                            usPStatusString[i] += "\t";
                            ulCountString[i] += "\t";
                            ulCashInCountString[i] += "\t";
                            ulInitialCountString[i] += "\t";
                            ulDispensedCountString[i] += "\t";
                            ulPresentedCountString[i] += "\t";
                            ulRetractedCountString[i] += "\t";
                            ulRejectCountString[i] += "\t";
                            ulMaximumString[i] += "\t";
                            bHardwareSensorsString[i] += "\t";
                        }
                    }
                }


                // Emits the row blocks in index order, each block starting with the
                // unlabelled-style Position line and followed by the indented field lines. If
                // physicalUnitNames is empty, posString[i] stays null and the line reads just
                // Position.
                for (int i = 0; i < maxCount; ++i)
                {
                    lstDecoded.Add(String.Format("Position{0}", posString[i]));
                    lstDecoded.Add(String.Format(" usUnitID{0}", usUnitIDString[i]));
                    lstDecoded.Add(String.Format(" usPStatus{0}", usPStatusString[i]));
                    lstDecoded.Add(String.Format(" ulCount{0}", ulCountString[i]));
                    lstDecoded.Add(String.Format(" ulCashInCount{0}", ulCashInCountString[i]));
                    lstDecoded.Add(String.Format(" ulInitialCount{0}", ulInitialCountString[i]));
                    lstDecoded.Add(String.Format(" ulDispensedCount{0}", ulDispensedCountString[i]));
                    lstDecoded.Add(String.Format(" ulPresentedCount{0}", ulPresentedCountString[i]));
                    lstDecoded.Add(String.Format(" ulRetractedCount{0}", ulRetractedCountString[i]));
                    lstDecoded.Add(String.Format(" ulRejectCount{0}", ulRejectCountString[i]));
                    lstDecoded.Add(String.Format(" ulMaximum{0}", ulMaximumString[i]));
                    lstDecoded.Add(String.Format(" bHardwareSensors{0}", bHardwareSensorsString[i]));
                }
            }
        }

        /// <summary>
        /// Dispenser counterpart of AppendCIMPhysical. It has the same column and padding scheme
        /// but eleven lines per row index, with no cash-in count, and it reads the hardware-sensor
        /// member as bHardwareSensor.
        /// </summary>
        private void AppendCDMPhysical(List<KeyValuePair<UInt16, List<WFSCDMPHCU>>> unitPhysicals, List<KeyValuePair<UInt16, List<string>>> physicalUnitNames, ref List<string> lstDecoded)
        {
            // maxCount is taken only from the unit lists, as in the cash-in version, so it also
            // decides how many name cells per entry are shown.
            int maxCount = unitPhysicals.Count > 0 ? unitPhysicals.Select(n => n.Value.Count).Max() : 0;

            if (maxCount > 0)
            {
                string[] posString = new string[maxCount];
                string[] usUnitIDString = new string[maxCount];
                string[] ulCountString = new string[maxCount];
                string[] ulInitialCountString = new string[maxCount];
                string[] ulDispensedCountString = new string[maxCount];
                string[] ulPresentedCountString = new string[maxCount];
                string[] ulRetractedCountString = new string[maxCount];
                string[] ulRejectCountString = new string[maxCount];
                string[] ulMaximumString = new string[maxCount];
                string[] usPStatusString = new string[maxCount];
                string[] bHardwareSensorString = new string[maxCount];

                // The Position line is built independently of the units, so a name list longer or
                // shorter than its unit list shifts nothing: cells are matched by index only.
                foreach (var namelist in physicalUnitNames)
                {
                    for (int i = 0; i < maxCount; ++i)
                    {
                        if (i < namelist.Value.Count)
                        {
                            posString[i] += String.Format("\t{0}", namelist.Value[i]);
                        }
                        else
                        {
                            posString[i] += "\t";
                        }
                    }
                }

                foreach (var item in unitPhysicals)
                {
                    for (int i = 0; i < maxCount; ++i)
                    {
                        if (i < item.Value.Count)
                        {
                            var unit = item.Value[i];
                            // The ID bytes are decoded as ASCII with NULs stripped, exactly as for
                            // cash-in units.
                            usUnitIDString[i] += String.Format("\t{0}", Encoding.ASCII.GetString(Utilities.GetStructureMemberValue<byte[]>(unit, "cUnitID")).Replace("\0", string.Empty));
                            // Status names come from WFS_CDM_STATE here, not the cash-in enum,
                            // because the structure is a dispenser unit.
                            usPStatusString[i] += String.Format("\t{0}", Enum.Parse(typeof(WFS_CDM_STATE), Utilities.GetStructureMemberValue<UInt16>(unit, "usPStatus").ToString()));
                            ulCountString[i] += String.Format("\t{0}", Utilities.GetStructureMemberValue<UInt32>(unit, "ulCount"));
                            ulInitialCountString[i] += String.Format("\t{0}", Utilities.GetStructureMemberValue<UInt32>(unit, "ulInitialCount"));
                            ulDispensedCountString[i] += String.Format("\t{0}", Utilities.GetStructureMemberValue<UInt32>(unit, "ulDispensedCount"));
                            ulPresentedCountString[i] += String.Format("\t{0}", Utilities.GetStructureMemberValue<UInt32>(unit, "ulPresentedCount"));
                            ulRetractedCountString[i] += String.Format("\t{0}", Utilities.GetStructureMemberValue<UInt32>(unit, "ulRetractedCount"));
                            ulRejectCountString[i] += String.Format("\t{0}", Utilities.GetStructureMemberValue<UInt32>(unit, "ulRejectCount"));
                            ulMaximumString[i] += String.Format("\t{0}", Utilities.GetStructureMemberValue<UInt32>(unit, "ulMaximum"));
                            // The member name passed here is singular, unlike the cash-in
                            // structure's bHardwareSensors, and the output label below follows it.
                            bHardwareSensorString[i] += String.Format("\t{0}", Utilities.GetStructureMemberValue<int>(unit, "bHardwareSensor"));
                        }
                        else
                        {
                            // Padding must touch every field array so all eleven lines gain the
                            // same number of cells; skipping one would shift that line's later
                            // columns left.
                            usUnitIDString[i] += "\t";
                            usPStatusString[i] += "\t";
                            ulCountString[i] += "\t";
                            ulInitialCountString[i] += "\t";
                            ulDispensedCountString[i] += "\t";
                            ulPresentedCountString[i] += "\t";
                            ulRetractedCountString[i] += "\t";
                            ulRejectCountString[i] += "\t";
                            ulMaximumString[i] += "\t";
                            bHardwareSensorString[i] += "\t";
                        }
                    }
                }


                // Writes each index's block in the fixed field order; callers reading lstDecoded
                // can rely on eleven consecutive lines per row index.
                for (int i = 0; i < maxCount; ++i)
                {
                    lstDecoded.Add(String.Format("Position{0}", posString[i]));
                    lstDecoded.Add(String.Format(" usUnitID{0}", usUnitIDString[i]));
                    lstDecoded.Add(String.Format(" usPStatus{0}", usPStatusString[i]));
                    lstDecoded.Add(String.Format(" ulCount{0}", ulCountString[i]));
                    lstDecoded.Add(String.Format(" ulInitialCount{0}", ulInitialCountString[i]));
                    lstDecoded.Add(String.Format(" ulDispensedCount{0}", ulDispensedCountString[i]));
                    lstDecoded.Add(String.Format(" ulPresentedCount{0}", ulPresentedCountString[i]));
                    lstDecoded.Add(String.Format(" ulRetractedCount{0}", ulRetractedCountString[i]));
                    lstDecoded.Add(String.Format(" ulRejectCount{0}", ulRejectCountString[i]));
                    lstDecoded.Add(String.Format(" ulMaximum{0}", ulMaximumString[i]));
                    lstDecoded.Add(String.Format(" bHardwareSensor{0}", bHardwareSensorString[i]));
                }
            }
        }
    }
}
