using System;
using BelvaNia;

namespace BelvaNiaExample
{
    // What a caller of the control does: initializes a G60 over D-Level, connects, reads the device state and the cash units.
    internal static class Program
    {
        private static int Main()
        {
            Control control = new Control();
            control.ErrorOccurred += (sender, e) => Console.WriteLine("Error {0}: {1}", e.Error, e.Description);
            control.CommandExecuted += (sender, e) => Console.WriteLine("{0} executed, result {1}", e.CommandType, e.Error);

            control.Init(SupportedModel.G60_DL);
            control.Connect(false);
            Console.WriteLine("Connected: {0}", control.IsConnected);

            DeviceState state = control.GetDeviceState(false);
            Console.WriteLine("Device {0} ({1}): status {2}", state.Name, state.Identifier, state.Status.Status);

            CashUnit[] cashUnits = control.GetDeviceCashUnits(false) ?? new CashUnit[0];
            foreach (CashUnit cashUnit in cashUnits)
            {
                Console.WriteLine("{0,-12} {1} {2,8} x {3}, status {4}", cashUnit.Position, cashUnit.Currency.CurrencyCode,
                                  cashUnit.Currency.Denomination, cashUnit.Count, cashUnit.Status);
            }

            control.Disconnect(false);
            control.Dispose();
            return control.IsConnected || cashUnits.Length == 0 ? 1 : 0;
        }
    }
}
