/*
 * Builds the ordered list of note locations to dispense a requested denomination from. It picks
 * cash units whose denomination matches and whose mode is Recycle or Dispense, and reloads the
 * feeding priority settings. It then maps nine priority slots to cash unit positions by enum name
 * and keeps only eligible ones, in priority order. ReadFeedingPriority must run before the
 * PriorityofFeeding values are read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DLib;
using BelvaNia.ModelEnums.G960DL;

namespace BelvaNia.Models.G960
{
    /// <summary>
    ///  G960系列机具分捡模块底层控制类
    /// </summary>
    internal partial class G960DLevelController : DeviceControllerDLevelBase
    {
        #region G960分捡机具特有的方法

        /// <summary>
        ///  获取出钞备选方式
        /// </summary>
        /// <param name="nda">请求的钞票面值和张数</param>
        /// <returns>备选方式</returns>
        private NoteLocation[] GetDispensingCandidates(NoteDenominationAmount nda)
        {
            List<NoteLocation> result = new List<NoteLocation>();

            // 对应面额 & 可用模块
            CashUnitPosition[] poss = cashUnits.Where(c => c.Currency.Denomination == nda.Denomination &&
                (c.Mode == CashUnitMode.Recycle || c.Mode == CashUnitMode.Dispense)).Select(c => c.Position).ToArray();

            // 获取钞箱优先级
            unitSettings.ReadFeedingPriority();

            // Filled slot 0 first, so list order is dispensing preference order.
            List<CashUnitPosition> pots = new List<CashUnitPosition>();
            // Each slot value becomes a FeedingPosition, whose name is parsed as a
            // CashUnitPosition; Enum.Parse throws if that name is missing there.
            pots.Add((CashUnitPosition)Enum.Parse(typeof(CashUnitPosition), ((FeedingPosition)Convert.ToInt32(unitSettings.PriorityofFeeding0)).ToString()));
            pots.Add((CashUnitPosition)Enum.Parse(typeof(CashUnitPosition), ((FeedingPosition)Convert.ToInt32(unitSettings.PriorityofFeeding1)).ToString()));
            pots.Add((CashUnitPosition)Enum.Parse(typeof(CashUnitPosition), ((FeedingPosition)Convert.ToInt32(unitSettings.PriorityofFeeding2)).ToString()));
            pots.Add((CashUnitPosition)Enum.Parse(typeof(CashUnitPosition), ((FeedingPosition)Convert.ToInt32(unitSettings.PriorityofFeeding3)).ToString()));
            pots.Add((CashUnitPosition)Enum.Parse(typeof(CashUnitPosition), ((FeedingPosition)Convert.ToInt32(unitSettings.PriorityofFeeding4)).ToString()));
            pots.Add((CashUnitPosition)Enum.Parse(typeof(CashUnitPosition), ((FeedingPosition)Convert.ToInt32(unitSettings.PriorityofFeeding5)).ToString()));
            pots.Add((CashUnitPosition)Enum.Parse(typeof(CashUnitPosition), ((FeedingPosition)Convert.ToInt32(unitSettings.PriorityofFeeding6)).ToString()));
            pots.Add((CashUnitPosition)Enum.Parse(typeof(CashUnitPosition), ((FeedingPosition)Convert.ToInt32(unitSettings.PriorityofFeeding7)).ToString()));
            pots.Add((CashUnitPosition)Enum.Parse(typeof(CashUnitPosition), ((FeedingPosition)Convert.ToInt32(unitSettings.PriorityofFeeding8)).ToString()));
            // Drops unset slots (value 0) and positions without an eligible unit; a position
            // repeated across slots stays repeated.
            pots.RemoveAll(p => (int)p == 0 || !poss.Contains(p));
            // Mapped by matching member name, so every kept CashUnitPosition needs a same-named
            // NoteLocation.
            var locations = pots.Select(p => (NoteLocation)Enum.Parse(typeof(NoteLocation), p.ToString())).ToArray();

            result = locations.ToList();
            // Empty when no priority slot names an eligible unit.
            return result.ToArray();
        }

        #endregion
    }
}
