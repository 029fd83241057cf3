/*
 * Checks and bookkeeping for a note-handling device controller: it tests a dispense request
 * against the per-operation note limit, re-counts unrecognized notes from learned thickness and
 * length figures, learns those figures from genuine notes, closes out a command that timed out at
 * the end of the queue, and translates device status bytes, categories, locations and parameter
 * names into the controller's own types. ProcessNoteThickness writes the per-currency thicknessMap
 * and VerifyProcessedNotes reads it, so split estimates improve as genuine notes are learned.
 * Failures are reported by setting usErrorCode and then raising the error event.
 */
using CX25Lib;
using BelvaNia.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace BelvaNia.Models.GSR50
{
  internal partial class GSR50DLevelController : DeviceControllerDLevelBase
  {
    #region Logic
    /// <summary>
    /// By count, the sum of all requested amounts is compared with MaxNotesOut; by amount, only
    /// ndaNotes[0].Amount is used, as a value to reach with notes from usable units. Returns true
    /// when the request fits, otherwise raises an error event and returns false.
    /// </summary>
    private bool VerifyNoteLimitForDispense(NoteDenominationAmount[] ndaNotes, bool blByAmount)
    {
      bool blOk = false;

      if (!blByAmount)
      {
        // By count
        if (ndaNotes.Sum(nda => nda.Amount) > 
          Convert.ToInt32(unitSettings.MaxNotesOut))
        {
          usErrorCode = (ushort)DeviceErrors.DispenseMethodErrors.ErrorNoterefusedoverEjectLimit;
        }
        else
        {
          blOk = true;
        }
      }
      else
      {
        double dblTotalCounted = 0.0;
        int iNotecount = 0;
        // Takes notes greedily from the highest denomination down, stopping as soon as the running
        // total reaches the amount. Example: units of 50 x3 and 20 x5 for 120 give 50, 100, 150,
        // so 3 notes are counted, and the total may overshoot.
        foreach (CashUnit cu in cashUnits.Where(cu => cu.Status == CashUnitStatus.OK).OrderByDescending(cu => cu.Currency.Denomination))
        {
          for (int i = 0; i < cu.Count; i++)
          {
            dblTotalCounted += cu.Currency.Denomination;
            iNotecount++;
            if (dblTotalCounted >= ndaNotes[0].Amount)
              break;
          }
          // Repeats the test from the inner loop so that the outer loop also stops once the target
          // is reached.
          if (dblTotalCounted >= ndaNotes[0].Amount)
            break;
        }
        if (dblTotalCounted >= ndaNotes[0].Amount)
        {
          if (iNotecount > Convert.ToInt32(unitSettings.MaxNotesOut))
          {
            usErrorCode = (ushort)DeviceErrors.DispenseMethodErrors.ErrorNoterefusedoverEjectLimit;
          }
          else
          {
            blOk = true;
          }
        }
        else
        {
          // The usable units together hold less than the amount, so a separate numeric code is
          // used instead of the eject-limit error.
          usErrorCode = 12837;
        }
      }
      // Both failure branches end here, so each one raises exactly one error event with empty
      // text.
      if (!blOk)
      {
        InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usErrorCode,
          string.Empty,
          0));
      }
      return blOk;
    }
    /// <summary>
    /// Each NotRecognized note whose source and destination are both mapped is replaced by
    /// countAdjustment copies that take the source unit's currency and denomination. The original
    /// note is added to removed. A count of 0 drops the note without a replacement.
    /// </summary>
    private bool VerifyProcessedNotes(List<ProcessedNote> processed,
      ref List<ProcessedNote> removed,
      ref List<ProcessedNote> inserted)
    {
      // ToList takes a snapshot, so the query is evaluated once before the loop adds to the
      // caller's lists.
      foreach (ProcessedNote pn in processed.Where(p => p.Category == ProcessedNoteCategory.NotRecognized &&
        locationPositionMap.ContainsKey(p.Source) &&
        locationPositionMap.ContainsKey(p.Destination)).ToList())
      {
        // First throws if no cash unit sits at the mapped source position.
        CashUnit cu = cashUnits.First(c => c.Position == locationPositionMap[pn.Source]);

        uint countAdjustment = 1;
        if (thicknessMap.ContainsKey(cu.Currency.CurrencyCode))
        {
          ThicknessMap tMap = thicknessMap[cu.Currency.CurrencyCode];
          if (pn.Thicknesses != null && pn.Thicknesses.Max() > 0)
          {
            // While fewer than MinimumLearningNotes have been learned, the reference is the
            // running average; after that it is the learned minimum.
            double dblAverage = (tMap.NoteCount < (uint)unitSettings.MinimumLearningNotes) ?
              tMap.Average : tMap.Minimum;
            double dblThickness = pn.Thicknesses.Max();
            if (pn.Lengths != null && pn.Lengths.Max() > 0)
            {
              double dblLength = pn.Lengths.Max();
              // A reading more than 1.4 times the learned length is treated as overlapping notes.
              // The thickness becomes the sum of all readings minus the peak.
              if (dblLength > tMap.Length * 1.4)
              {
                dblThickness = pn.Thicknesses.Select(t => (int)t).Sum() - dblThickness;
              }
              else
              {
                // Lengths of 100 or less halve the peak. The next branch also matches exactly 100,
                // but it is never reached for that value.
                if (dblLength <= 100)
                {
                  dblThickness = dblThickness / 2.0;
                }
                else if ((dblLength >= 100) &&
                  dblLength <= tMap.Length - 10)
                {
                  // Uses the highest reading that differs from the peak, or the peak itself when
                  // every reading equals it.
                  dblThickness = pn.Thicknesses.Where(t => t != dblThickness).Select(t => (double)t).DefaultIfEmpty(dblThickness).Max();
                }
                else
                {
                  double dblMax = pn.Thicknesses.Where(t => t != dblThickness).Select(t => (double)t).DefaultIfEmpty(dblThickness).Max();
                  // If the next-highest reading is under half the peak, the peak is treated as an
                  // isolated spike and replaced by the sum of the other readings.
                  if (dblMax < dblThickness / 2.0)
                  {
                    dblThickness = pn.Thicknesses.Select(t => (int)t).Sum() - dblThickness;
                  }
                }
              }
            }
            // The estimated count is u-1 for the first u from 2 to 5 where reference*u*0.8 exceeds
            // the thickness. With a reference of 100: thickness 150 gives 1 (160 > 150), and 170
            // gives 2 (240 > 170). At 400 or more no u matches and the count stays 1.
            for (uint u = 2; u < 6; u++)
            {
              if (dblAverage * u * 0.8 > dblThickness)
              {
                countAdjustment = u - 1;
                break;
              }
            }
          }
          else
          {
            if (blSupportingThicknessInfo)
            {
              // There are no thickness readings and no length either, while the device reports
              // thickness data. The note is removed with no replacement.
              if (pn.Lengths == null || pn.Lengths.Max() == 0)
              {
                countAdjustment = 0;
              }
            }
          }
          // This length fallback runs only while the count is still 1 and the length is over 1.3
          // times the learned length. It picks the smallest u from 2 to 5 with u*length > measured
          // length. Example: learned 150 and measured 320 give 3, because 300 is not greater but
          // 450 is.
          if ((countAdjustment == 1) &&
            (tMap.Length > 0) &&
            (pn.Lengths != null && pn.Lengths.Max() > (tMap.Length + tMap.Length * 0.3)))
          {
            double dblLength = pn.Lengths.Max();
            for (uint u = 2; u <= 5; u++)
            {
              if (tMap.Length * u > dblLength)
              {
                countAdjustment = u;
                break;
              }
            }
          }
        }
        // All copies share the same Thicknesses and Lengths array references as the original note.
        for (int i = 0; i < countAdjustment; i++)
        {
          inserted.Add(new ProcessedNote
          {
            Source = pn.Source,
            Destination = pn.Destination,
            Category = pn.Category,
            Direction = pn.Direction,
            SerialNumber = pn.SerialNumber,
            Thicknesses = pn.Thicknesses,
            Lengths = pn.Lengths,
            Currency = cu.Currency.CurrencyCode,
            Denomination = (float)cu.Currency.Denomination,
          });
        }
        removed.Add(pn);
      }
      // True when at least one note was replaced or dropped.
      return (removed != null && removed.Count > 0);
    }
    /// <summary>
    /// Only genuine notes with a currency code feed the map. The note's median reading updates the
    /// running average and the minimum, and its longest length can raise the learned length.
    /// </summary>
    private void ProcessNoteThickness(ProcessedNote note)
    {
      if (note.Category == ProcessedNoteCategory.Genuine &&
        !string.IsNullOrEmpty(note.Currency))
      {
        ThicknessMap t;
        if (thicknessMap.TryGetValue(note.Currency, out t))
        {
          // A peak reading below 20% of the learned minimum flags part BV for service. This
          // happens only if BV is not already listed, and in that case the note is not learned. If
          // BV is already listed, the note is learned normally.
          if (note.Thicknesses != null && note.Thicknesses.Length > 0 &&
            note.Thicknesses.Max() < (double)t.Minimum * 0.2)
          {
            if (partsRequiringService.Where(p => p.Code.Equals("BV")).Count() == 0)
            {
              partsRequiringService.Add(unitMaintenance.GetPartInfo("BV", false));
              // Keeps the service list ordered by code before it is published in the maintenance
              // event.
              partsRequiringService = partsRequiringService.OrderBy(p => p.Code).ToList();
              InvokeUnitEvent(new UnitEventArgs
              (
                eventClass: EventClass.System,
                eventType: EventType.MaintenanceRequired,
                parts: partsRequiringService.ToArray()
              ));
              return;
            }
          }
          if (t.NoteCount < (uint)unitSettings.MinimumLearningNotes)
          {
            // While still learning, the minimum tracks the average. Example: an average of 100
            // over 4 notes plus a median of 110 gives (400+110)/5 = 102.
            t.Minimum = t.Average = (t.Average * t.NoteCount + note.Median()) / (t.NoteCount + 1);
          }
          else
          {
            // After learning ends, the average keeps moving, but the minimum can only fall when
            // the average drops below it.
            t.Average = (t.Average * t.NoteCount + note.Median()) / (t.NoteCount + 1);
            if (t.Average < t.Minimum)
              t.Minimum = t.Average;
          }
          // The learned length only grows, to the longest length seen.
          if (note.Lengths != null && note.Lengths.Length > 0 && t.Length < note.Lengths.Max())
            t.Length = note.Lengths.Max();
          t.NoteCount = t.NoteCount + 1;
          // Writes the updated entry back under its currency.
          thicknessMap[note.Currency] = t;
        }
        else
        {
          // The first genuine note of a currency seeds the count, average and minimum. Its length
          // is used only when it is positive, otherwise 0.
          thicknessMap.Add(note.Currency, new ThicknessMap
          {
            NoteCount = 1,
            Average = note.Median(),
            Minimum = note.Median(),
            Length = 
            (
              note.Lengths != null && note.Lengths.Length > 0 && note.Lengths.Max() > 0
            ) ? note.Lengths.Max() : (ushort)0,
          });
        }
      }
    }
    private void VerifyQueue(KnownCommands reporting, 
      string strMessage)
    {
      #region Method Body
      try
      {
        // None, CancelLastCommand and SelfAudit never trigger the timeout handling.
        if (executingCommand != CommandType.None &&
          executingCommand != CommandType.CancelLastCommand &&
          executingCommand != CommandType.SelfAudit)
        {
          if (IsLastCommandInQueue())
          {
            // Reports a timeout with the reporting command and message. Then every command flag
            // set in executingCommand is closed out.
            usErrorCode = (ushort)DeviceErrors.StandardErrors.ErrorTimeout;
            InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usErrorCode,
              string.Format("{0}: {1}", reporting, strMessage),
              0));
            System.Threading.AutoResetEvent are = null;
            foreach(CommandType c in Enum.GetValues(typeof(CommandType)))
            {
              if (c != CommandType.None)
              {
                // executingCommand is tested as a bit set, so a combined value signals the
                // finished event and raises a failed CommandExecuted event for each of its
                // commands.
                if ((executingCommand & c) > 0)
                {
                  finishedEvents.TryGetValue(c, out are);
                  if (are != null)
                  {
                    are.Set();
                  }
                  InvokeCommandExecutedEvent(new CommandExecutedEventArgs(c,
                    (uint)usErrorCode,
                    true));
                }
              }
            }
          }
        }
      }
      catch { }
      #endregion
    }
    /// <summary>
    /// Compares one mask bit in the current and previous status bytes. A rising bit marks the unit
    /// Manipulated, adds it to inserted and sets blResetRequired. A falling bit marks it Missing
    /// and adds it to ejected. No change leaves everything as it is.
    /// </summary>
    private void CheckPresenceStatus(byte btCurr,
      byte btPrev, ushort usMask, ref CashUnit cu,
      ref List<CashUnit> inserted, ref List<CashUnit> ejected)
    {
      // Present now, but wasn't present before
      if ((btCurr & usMask) > 0 && (btPrev & usMask) == 0)
      {
        cu.Status = CashUnitStatus.Manipulated;
        inserted.Add(cu);
        blResetRequired = true;
      }
      // Not present now, but was before
      else if ((btCurr & usMask) == 0 && (btPrev & usMask) > 0)
      {
        cu.Status = CashUnitStatus.Missing;
        ejected.Add(cu);
      }
    }
    /// <summary>
    /// Device levels 0 to 4 map to Empty, Low, OK, High and Full. A unit is added to threshold only
    /// when its level changes. Any other byte value is ignored.
    /// </summary>
    private void CheckCapacityStatus(byte btCapacity,
      ref CashUnit cu, ref List<CashUnit> threshold)
    {
      switch (btCapacity)
      {
        case 0:
          if (cu.Capacity != CashUnitCapacityStatus.Empty)
          {
            cu.Capacity = CashUnitCapacityStatus.Empty;
            threshold.Add(cu);
          }
          break;
        case 1:
          if (cu.Capacity != CashUnitCapacityStatus.Low)
          {
            // While a reset is pending, Low is applied only to stacker positions. Other units keep
            // their previous capacity.
            if (!blResetRequired || stackerPositions.Contains(cu.Position))
            {
              cu.Capacity = CashUnitCapacityStatus.Low;
              threshold.Add(cu);
            }
          }
          break;
        case 2:
          if (cu.Capacity != CashUnitCapacityStatus.OK)
          {
            cu.Capacity = CashUnitCapacityStatus.OK;
            threshold.Add(cu);
          }
          break;
        case 3:
          if (cu.Capacity != CashUnitCapacityStatus.High)
          {
            cu.Capacity = CashUnitCapacityStatus.High;
            threshold.Add(cu);
          }
          break;
        case 4:
          if (cu.Capacity != CashUnitCapacityStatus.Full)
          {
            cu.Capacity = CashUnitCapacityStatus.Full;
            threshold.Add(cu);
          }
          break;
      }
    }
    /// <summary>
    /// Counts the notes of one category per currency and denomination pair, returning one
    /// NoteIDCount per pair. The denomination is cast to uint, so a fractional part is dropped
    /// before the code lookup.
    /// </summary>
    private List<NoteIDCount> GetAllNotesForCategory(ProcessedNoteCategory cat,
      List<ProcessedNote> processed)
    {
      List<NoteIDCount> notes = new List<NoteIDCount>();
      var onlyCat = processed.Where(p => p.Category == cat);
      foreach (var groupCurrDen in onlyCat
        .GroupBy(p => new
        {
          p.Currency,
          p.Denomination,
        }).Select(p => new
        {
          Key = p.Key,
          Count = p.Count(),
        }))
      {
        notes.Add(new NoteIDCount
        {
          NoteID = Convert.ToUInt32(GetDenominationCode(new Currency
          {
            CurrencyCode = groupCurrDen.Key.Currency,
            Denomination = (uint)groupCurrDen.Key.Denomination,
          })),
          Count = (uint)groupCurrDen.Count
        });
      }
      return notes;
    }
    /// <summary>
    /// Categories without a case map to NoteCategory.None.
    /// </summary>
    private NoteCategory AssignCategory(ProcessedNoteCategory ct)
    {
      NoteCategory c = NoteCategory.None;
      switch (ct)
      {
        case ProcessedNoteCategory.Genuine:
          c = NoteCategory.Genuine;
          break;
        case ProcessedNoteCategory.Damaged:
          c = NoteCategory.Damaged;
          break;
        case ProcessedNoteCategory.NotClearly:
          c = NoteCategory.Category3;
          break;
        case ProcessedNoteCategory.Suspect:
          c = NoteCategory.Category2;
          break;
        case ProcessedNoteCategory.NoValidation:
          c = NoteCategory.Uncertain;
          break;
      }
      return c;
    }
    /// <summary>
    /// Entry and exit slots both map to INOUT. Unlisted locations give None.
    /// </summary>
    private CashUnitPosition AssignPosition(NoteLocation location)
    {
      CashUnitPosition c = CashUnitPosition.None;
      switch (location)
      {
        case NoteLocation.DRM1Front:
          c = CashUnitPosition.Stacker1F;
          break;
        case NoteLocation.DRM1Rear:
          c = CashUnitPosition.Stacker1R;
          break;
        case NoteLocation.DRM2Front:
          c = CashUnitPosition.Stacker2F;
          break;
        case NoteLocation.DRM2Rear:
          c = CashUnitPosition.Stacker2R;
          break;
        case NoteLocation.DRM3Front:
          c = CashUnitPosition.Stacker3F;
          break;
        case NoteLocation.DRM3Rear:
          c = CashUnitPosition.Stacker3R;
          break;
        case NoteLocation.ExceptionBox1:
          c = CashUnitPosition.ExceptBox1;
          break;
        case NoteLocation.ExceptionBox2:
          c = CashUnitPosition.ExceptBox2;
          break;
        case NoteLocation.Cassette1:
          c = CashUnitPosition.Cassette1;
          break;
        case NoteLocation.Cassette2:
          c = CashUnitPosition.Cassette2;
          break;
        case NoteLocation.Cassette3:
          c = CashUnitPosition.Cassette3;
          break;
        case NoteLocation.CashBox1:
          c = CashUnitPosition.CashBox1;
          break;
        case NoteLocation.CashBox2:
          c = CashUnitPosition.CashBox2;
          break;
        case NoteLocation.CashBox3:
          c = CashUnitPosition.CashBox3;
          break;
        case NoteLocation.EntrySlot:
        case NoteLocation.ExitSlot:
          c = CashUnitPosition.INOUT;
          break;
      }
      return c;
    }
    /// <summary>
    /// Parameter names are matched without regard to case through ToUpper. Unlisted names give
    /// None, and no name maps to a cassette position.
    /// </summary>
    private CashUnitPosition AssignPosition(string paramName)
    {
      CashUnitPosition c = CashUnitPosition.None;
      switch (paramName.ToUpper())
      {
        case "G3":
          c = CashUnitPosition.Stacker1F;
          break;
        case "G4":
          c = CashUnitPosition.Stacker1R;
          break;
        case "G5":
          c = CashUnitPosition.Stacker2F;
          break;
        case "G6":
          c = CashUnitPosition.Stacker2R;
          break;
        case "G7":
          c = CashUnitPosition.Stacker3F;
          break;
        case "G8":
          c = CashUnitPosition.Stacker3R;
          break;
        case "GB":
          c = CashUnitPosition.ExceptBox1;
          break;
        case "GC":
          c = CashUnitPosition.ExceptBox2;
          break;
        case "G9":
          c = CashUnitPosition.CashBox1;
          break;
        case "GA":
          c = CashUnitPosition.CashBox2;
          break;
        case "GD":
          c = CashUnitPosition.CashBox3;
          break;
        case "G1":
          c = CashUnitPosition.INOUT;
          break;
      }
      return c;
    }
    #endregion
  }
}
