using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BelvaNia;

namespace Kiosk.Tests.BelvaNia
{
    /// <summary>What the tests of Control on a D-Level device share: a control of the model, connected, whose events they keep</summary>
    public abstract class DLevelControlTestBase
    {
        private readonly SupportedModel model;

        protected readonly List<UnitEventArgs> unitEvents = new List<UnitEventArgs>();

        protected readonly List<ErrorOccurredEventArgs> errors = new List<ErrorOccurredEventArgs>();

        protected readonly List<CommandExecutedEventArgs> executed = new List<CommandExecutedEventArgs>();

        protected DLevelControlTestBase(SupportedModel model)
        {
            this.model = model;
        }

        protected Control Connected()
        {
            Control control = new Control();
            control.UnitEvent += (sender, e) => { lock (unitEvents) unitEvents.Add(e); };
            control.ErrorOccurred += (sender, e) => { lock (errors) errors.Add(e); };
            control.CommandExecuted += (sender, e) => { lock (executed) executed.Add(e); };
            control.Init(model);
            control.Connect(false);
            return control;
        }

        /// <summary>Disconnects and disposes the control; a Disconnect right after an async job's event is refused as busy
        /// (the controller frees itself just after), and a controller left connected keeps its threads</summary>
        internal static void Close(Control control)
        {
            for (int i = 0; i < 100 && control.IsConnected; i++)
            {
                control.Disconnect(false);
                if (control.IsConnected) Thread.Sleep(50);
            }
            control.Dispose();
        }

        protected static CashUnit Unit(CashUnit[] units, CashUnitPosition position)
        {
            return units.First(u => u.Position == position);
        }

        /// <summary>Waits for an event the control raises later</summary>
        protected static T Wait<T>(List<T> list, Func<T, bool> match, int seconds = 10)
        {
            for (int i = 0; i < seconds * 20; i++)
            {
                lock (list)
                {
                    T found = list.FirstOrDefault(match);
                    if (found != null) return found;
                }
                Thread.Sleep(50);
            }
            return default(T);
        }

        /// <summary>Waits for the event of a command that the control runs asynchronously</summary>
        protected CommandExecutedEventArgs Executed(CommandType type, int seconds = 5)
        {
            return Wait(executed, x => x.CommandType == type, seconds);
        }
    }
}
