/*
 * Builds the ordered list of cash unit positions that feeding requests draw from, using priority
 * values held in the settings object. The method reloads the feeding priority from settings, then,
 * depending on the device model, turns each stored priority byte into that model's own position
 * enum and from there into the shared CashUnitPosition enum by matching member names. Models read
 * different numbers of priority slots, from four to eight. Any exception ends the conversion
 * early, so callers may receive a partial or empty array, but the method itself does not throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.Windows.Forms;

namespace BelvaNia
{
    abstract partial class DeviceControllerXFSBase : DeviceControllerBase
    {
        #region Common

        /// <summary>
        /// Gets the feeding positions ordered by the configured priority
        /// </summary>
        /// <returns></returns>
        private CashUnitPosition[] GetPositionsByPriority()
        {
            // Entries are added in slot order, so index 0 of the result holds the position named
            // by priority slot 0, index 1 holds slot 1, and so on.
            List<CashUnitPosition> positions = new List<CashUnitPosition>();

            // The try covers both the settings read and every conversion. If slot k fails, the
            // caller gets only slots 0 to k-1. For example, if slot 2 names a member that
            // CashUnitPosition lacks, Enum.Parse throws ArgumentException and the result holds two
            // entries.
            try
            {
                // With no settings object the method returns an empty array and reports nothing.
                if (pelverexSettings != null)
                {
                    //get list of feeding positions order(first will be used to first request etc.)
                    pelverexSettings.ReadFeedingPriority();

                    // Each model converts through its own enum because the same byte value can
                    // name a different position on another model. The shared value is found by
                    // name, so a CashUnitPosition member with that exact name must exist. A model
                    // not listed here matches no case and produces an empty array.
                    switch (model)
                    {
                        case SupportedModel.G60_SP:
                            // Worked trace: a stored byte of 2 becomes int 2, which is cast to the
                            // G60 feeding enum. ToString then gives that member's name, and
                            // Enum.Parse looks up the same name in CashUnitPosition. If no G60
                            // member has value 2, ToString gives "2" instead. Enum.Parse accepts a
                            // numeric string, so the result is CashUnitPosition value 2 rather
                            // than an exception.
                            positions.Add((CashUnitPosition)Enum.Parse(typeof(CashUnitPosition), ((ModelEnums.G60.FeedingPosition)Convert.ToInt32(pelverexSettings.bytPriorityofFeeding0)).ToString()));
                            positions.Add((CashUnitPosition)Enum.Parse(typeof(CashUnitPosition), ((ModelEnums.G60.FeedingPosition)Convert.ToInt32(pelverexSettings.bytPriorityofFeeding1)).ToString()));
                            positions.Add((CashUnitPosition)Enum.Parse(typeof(CashUnitPosition), ((ModelEnums.G60.FeedingPosition)Convert.ToInt32(pelverexSettings.bytPriorityofFeeding2)).ToString()));
                            positions.Add((CashUnitPosition)Enum.Parse(typeof(CashUnitPosition), ((ModelEnums.G60.FeedingPosition)Convert.ToInt32(pelverexSettings.bytPriorityofFeeding3)).ToString()));
                            positions.Add((CashUnitPosition)Enum.Parse(typeof(CashUnitPosition), ((ModelEnums.G60.FeedingPosition)Convert.ToInt32(pelverexSettings.bytPriorityofFeeding4)).ToString()));
                            // G60 reads six slots, 0 through 5.
                            positions.Add((CashUnitPosition)Enum.Parse(typeof(CashUnitPosition), ((ModelEnums.G60.FeedingPosition)Convert.ToInt32(pelverexSettings.bytPriorityofFeeding5)).ToString()));
                            break;
                        case SupportedModel.G600_SP:
                            // G600 converts through its storing-position enum rather than a
                            // feeding-position enum and reads only slots 0 to 3. Any higher slots
                            // in settings are ignored for this model.
                            positions.Add((CashUnitPosition)Enum.Parse(typeof(CashUnitPosition), ((ModelEnums.G600.StoringPosition)Convert.ToInt32(pelverexSettings.bytPriorityofFeeding0)).ToString()));
                            positions.Add((CashUnitPosition)Enum.Parse(typeof(CashUnitPosition), ((ModelEnums.G600.StoringPosition)Convert.ToInt32(pelverexSettings.bytPriorityofFeeding1)).ToString()));
                            positions.Add((CashUnitPosition)Enum.Parse(typeof(CashUnitPosition), ((ModelEnums.G600.StoringPosition)Convert.ToInt32(pelverexSettings.bytPriorityofFeeding2)).ToString()));
                            positions.Add((CashUnitPosition)Enum.Parse(typeof(CashUnitPosition), ((ModelEnums.G600.StoringPosition)Convert.ToInt32(pelverexSettings.bytPriorityofFeeding3)).ToString()));
                            break;
                        case SupportedModel.G750_SP:
                            // G750 reads five slots, 0 through 4.
                            positions.Add((CashUnitPosition)Enum.Parse(typeof(CashUnitPosition), ((ModelEnums.G750SP.FeedingPosition)Convert.ToInt32(pelverexSettings.bytPriorityofFeeding0)).ToString()));
                            positions.Add((CashUnitPosition)Enum.Parse(typeof(CashUnitPosition), ((ModelEnums.G750SP.FeedingPosition)Convert.ToInt32(pelverexSettings.bytPriorityofFeeding1)).ToString()));
                            positions.Add((CashUnitPosition)Enum.Parse(typeof(CashUnitPosition), ((ModelEnums.G750SP.FeedingPosition)Convert.ToInt32(pelverexSettings.bytPriorityofFeeding2)).ToString()));
                            positions.Add((CashUnitPosition)Enum.Parse(typeof(CashUnitPosition), ((ModelEnums.G750SP.FeedingPosition)Convert.ToInt32(pelverexSettings.bytPriorityofFeeding3)).ToString()));
                            positions.Add((CashUnitPosition)Enum.Parse(typeof(CashUnitPosition), ((ModelEnums.G750SP.FeedingPosition)Convert.ToInt32(pelverexSettings.bytPriorityofFeeding4)).ToString()));
                            break;
                        case SupportedModel.G730_SP:
                            // G730 reads four slots, 0 through 3.
                            positions.Add((CashUnitPosition)Enum.Parse(typeof(CashUnitPosition), ((ModelEnums.G730SP.FeedingPosition)Convert.ToInt32(pelverexSettings.bytPriorityofFeeding0)).ToString()));
                            positions.Add((CashUnitPosition)Enum.Parse(typeof(CashUnitPosition), ((ModelEnums.G730SP.FeedingPosition)Convert.ToInt32(pelverexSettings.bytPriorityofFeeding1)).ToString()));
                            positions.Add((CashUnitPosition)Enum.Parse(typeof(CashUnitPosition), ((ModelEnums.G730SP.FeedingPosition)Convert.ToInt32(pelverexSettings.bytPriorityofFeeding2)).ToString()));
                            positions.Add((CashUnitPosition)Enum.Parse(typeof(CashUnitPosition), ((ModelEnums.G730SP.FeedingPosition)Convert.ToInt32(pelverexSettings.bytPriorityofFeeding3)).ToString()));
                            break;
                        case SupportedModel.G960_SP:
                            // G960 reads five slots, 0 through 4.
                            positions.Add((CashUnitPosition)Enum.Parse(typeof(CashUnitPosition), ((ModelEnums.G960SP.FeedingPosition)Convert.ToInt32(pelverexSettings.bytPriorityofFeeding0)).ToString()));
                            positions.Add((CashUnitPosition)Enum.Parse(typeof(CashUnitPosition), ((ModelEnums.G960SP.FeedingPosition)Convert.ToInt32(pelverexSettings.bytPriorityofFeeding1)).ToString()));
                            positions.Add((CashUnitPosition)Enum.Parse(typeof(CashUnitPosition), ((ModelEnums.G960SP.FeedingPosition)Convert.ToInt32(pelverexSettings.bytPriorityofFeeding2)).ToString()));
                            positions.Add((CashUnitPosition)Enum.Parse(typeof(CashUnitPosition), ((ModelEnums.G960SP.FeedingPosition)Convert.ToInt32(pelverexSettings.bytPriorityofFeeding3)).ToString()));
                            positions.Add((CashUnitPosition)Enum.Parse(typeof(CashUnitPosition), ((ModelEnums.G960SP.FeedingPosition)Convert.ToInt32(pelverexSettings.bytPriorityofFeeding4)).ToString()));
                            break;
                        case SupportedModel.GSR50_SP:
                            // GSR50 reads all eight slots, 0 through 7, which is the most of any
                            // model here.
                            positions.Add((CashUnitPosition)Enum.Parse(typeof(CashUnitPosition), ((ModelEnums.GSR50.FeedingPosition)Convert.ToInt32(pelverexSettings.bytPriorityofFeeding0)).ToString()));
                            positions.Add((CashUnitPosition)Enum.Parse(typeof(CashUnitPosition), ((ModelEnums.GSR50.FeedingPosition)Convert.ToInt32(pelverexSettings.bytPriorityofFeeding1)).ToString()));
                            positions.Add((CashUnitPosition)Enum.Parse(typeof(CashUnitPosition), ((ModelEnums.GSR50.FeedingPosition)Convert.ToInt32(pelverexSettings.bytPriorityofFeeding2)).ToString()));
                            positions.Add((CashUnitPosition)Enum.Parse(typeof(CashUnitPosition), ((ModelEnums.GSR50.FeedingPosition)Convert.ToInt32(pelverexSettings.bytPriorityofFeeding3)).ToString()));
                            positions.Add((CashUnitPosition)Enum.Parse(typeof(CashUnitPosition), ((ModelEnums.GSR50.FeedingPosition)Convert.ToInt32(pelverexSettings.bytPriorityofFeeding4)).ToString()));
                            positions.Add((CashUnitPosition)Enum.Parse(typeof(CashUnitPosition), ((ModelEnums.GSR50.FeedingPosition)Convert.ToInt32(pelverexSettings.bytPriorityofFeeding5)).ToString()));
                            positions.Add((CashUnitPosition)Enum.Parse(typeof(CashUnitPosition), ((ModelEnums.GSR50.FeedingPosition)Convert.ToInt32(pelverexSettings.bytPriorityofFeeding6)).ToString()));
                            positions.Add((CashUnitPosition)Enum.Parse(typeof(CashUnitPosition), ((ModelEnums.GSR50.FeedingPosition)Convert.ToInt32(pelverexSettings.bytPriorityofFeeding7)).ToString()));
                            break;

                        // These two model values fall through to one shared mapping. Both convert
                        // through the F56_F53 feeding enum and read four slots, so a change here
                        // affects both models.
                        case SupportedModel.F56_F53_SP:
                        case SupportedModel.F510_SP:
                            positions.Add((CashUnitPosition)Enum.Parse(typeof(CashUnitPosition), ((ModelEnums.F56_F53.FeedingPosition)Convert.ToInt32(pelverexSettings.bytPriorityofFeeding0)).ToString()));
                            positions.Add((CashUnitPosition)Enum.Parse(typeof(CashUnitPosition), ((ModelEnums.F56_F53.FeedingPosition)Convert.ToInt32(pelverexSettings.bytPriorityofFeeding1)).ToString()));
                            positions.Add((CashUnitPosition)Enum.Parse(typeof(CashUnitPosition), ((ModelEnums.F56_F53.FeedingPosition)Convert.ToInt32(pelverexSettings.bytPriorityofFeeding2)).ToString()));
                            positions.Add((CashUnitPosition)Enum.Parse(typeof(CashUnitPosition), ((ModelEnums.F56_F53.FeedingPosition)Convert.ToInt32(pelverexSettings.bytPriorityofFeeding3)).ToString()));
                            break;
                    }
                }
            }
            catch
            {
            }
            // The list is local, so every call rereads settings and returns a newly built array.
            // Changing the returned array has no effect on later calls.
            return positions.ToArray();
        }

        #endregion
    }
}
