using DLib;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;

namespace BelvaNia
{
    internal abstract class DeviceControllerCCTalkBase : DeviceControllerBase
    {
        #region Protected/internal data members

        protected CCTCommandType kcIssued;              //command which causing wait for reply
        protected CommandType executingCommand;         //command executed (enum source = raw data)
        protected bool blFirstConnect;                  //is the connect command for a start/reset of the communication
        protected bool blConnectedOK;                   //check successful connect (after connect command, and CC Talk responds)
        protected ushort usTransactionNumber = 1;       //transaction number, for the next protocols
        protected ushort usErrorCode; //general error code from the CC Talk controller, not related to negative reply codes        
        protected bool asyncExecution; //With this will execute all commands in the list without waiting for the reply. needs special handling, set to false for normal method
        /// <summary>
        /// Keys are two-letter country codes and values are three-letter currency codes. The map
        /// stays empty until InitializeCurrencyMaps is called.
        /// </summary>
        protected Dictionary<string, string> listCurrencyCodeMap = new Dictionary<string, string>();

        #endregion

        #region Events

        public override event ErrorOccurredDelegate ErrorOccurred;
        public override event CommandExecutedDelegate CommandExecuted;
        public override event UnitEventDelegate UnitEvent;
        public override event NoteProcessedDelegate NoteProcessed;

        #endregion

        #region Public properties

        public override ControllerDeviceType DeviceType { get { return ControllerDeviceType.Bill; } }

        #endregion

        #region Constructor

        /// <summary>
        /// Nothing is set up here, so a derived class has to call InitializeCurrencyMaps itself
        /// before any currency lookup.
        /// </summary>
        protected DeviceControllerCCTalkBase()
        {
        }

        #endregion

        #region Protected/internal members

        /// <summary>
        /// Tables currency code mapping. ISO 3166 - 1 values and EBDS documentation reference
        /// </summary>
        protected void InitializeCurrencyMaps()
        {
            // Dictionary.Add throws on a duplicate key, so a second call on the same instance
            // throws at the first entry. Several countries share one currency; for example, "CX"
            // and "CC" both map to "AUD".
            listCurrencyCodeMap.Add("EU", "EUR");   // European Union
            listCurrencyCodeMap.Add("US", "USD");   // United States of America
            listCurrencyCodeMap.Add("NO", "NOK");   // Norway
            listCurrencyCodeMap.Add("CA", "CAD");   // Canada
            listCurrencyCodeMap.Add("GB", "GBP");   // United Kingdom
            listCurrencyCodeMap.Add("AR", "ARS");   // Argentinia
            listCurrencyCodeMap.Add("AU", "AUD");   // Australia
            listCurrencyCodeMap.Add("CL", "CLP");   // Chile
            listCurrencyCodeMap.Add("CN", "CNY");   // China
            listCurrencyCodeMap.Add("CX", "AUD");   // Christmas Island (Australian territory)
            listCurrencyCodeMap.Add("CC", "AUD");   // Cocos Island, Keeling Island (Australian territory)
            listCurrencyCodeMap.Add("CO", "COP");   // Colombia
            listCurrencyCodeMap.Add("CK", "NZD");   // Cook Island and Niue (New Zealand territory)
            listCurrencyCodeMap.Add("CR", "CRC");   // Costa Rica
            listCurrencyCodeMap.Add("CZ", "CZK");   // Czech Republic
            listCurrencyCodeMap.Add("DK", "DKK");   // Denmark
            listCurrencyCodeMap.Add("EC", "USD");   // Ecuador
            listCurrencyCodeMap.Add("EG", "EGP");   // Egypt
            listCurrencyCodeMap.Add("FO", "DKK");   // Faroe Island (Danish territory)
            listCurrencyCodeMap.Add("FJ", "FJD");   // Fiji
            listCurrencyCodeMap.Add("FI", "EUR");   // Finland
            listCurrencyCodeMap.Add("FR", "EUR");   // France
            listCurrencyCodeMap.Add("GF", "EUR");   // French Guiana (French territory)
            listCurrencyCodeMap.Add("PF", "XPF");   // French Polynesia (French territory)
            listCurrencyCodeMap.Add("TF", "EUR");   // French Southern Territory (French territory)
            listCurrencyCodeMap.Add("DE", "EUR");   // Germany
            listCurrencyCodeMap.Add("GR", "EUR");   // Greece
            listCurrencyCodeMap.Add("GL", "DKK");   // Greenland (Danish territory)
            listCurrencyCodeMap.Add("HN", "HNL");   // Honduras
            listCurrencyCodeMap.Add("HK", "HKD");   // Hong Kong - special administrative region of China
            listCurrencyCodeMap.Add("IS", "ISK");   // Iceland
            listCurrencyCodeMap.Add("IN", "INR");   // India
            listCurrencyCodeMap.Add("IR", "IRR");   // Iran
            listCurrencyCodeMap.Add("IQ", "IQD");   // Irac
            listCurrencyCodeMap.Add("IL", "ILS");   // Israel
            listCurrencyCodeMap.Add("JM", "JMD");   // Jamaica
            listCurrencyCodeMap.Add("JP", "JPY");   // Japan
            listCurrencyCodeMap.Add("KZ", "KZT");   // Kazakhstan
            listCurrencyCodeMap.Add("KR", "KRW");   // Korea
            listCurrencyCodeMap.Add("MK", "MKD");   // Macedonia
            listCurrencyCodeMap.Add("MX", "MXN");   // Mexico
            listCurrencyCodeMap.Add("MD", "MDL");   // Moldova
            listCurrencyCodeMap.Add("NZ", "NZD");   // New Zealand
            listCurrencyCodeMap.Add("PE", "PEN");   // Peru
            listCurrencyCodeMap.Add("PL", "PLN");   // Poland
            listCurrencyCodeMap.Add("RO", "RON");   // Romania
            listCurrencyCodeMap.Add("RU", "RUB");   // Russia
            listCurrencyCodeMap.Add("RS", "CSD");   // Serbia
            listCurrencyCodeMap.Add("SG", "SGD");   // Singapore
            listCurrencyCodeMap.Add("SE", "SEK");   // Sweden
            listCurrencyCodeMap.Add("CH", "CHF");   // Switzerland
            listCurrencyCodeMap.Add("TW", "TWD");   // Taiwan (RoC)
            listCurrencyCodeMap.Add("UA", "UAH");   // Urkaine
        }

        /// <summary>
        /// Zip up command log files created by the controller into an archive that can be kept for troubleshooting.
        /// </summary>
        /// <param name="strArchiveFileName">Shared error root path amongst the running applications.</param>
        /// <param name="strMainControllerLogsPath">Directory path where the controller logs resident.</param>
        protected override void ArchiveControllerLogs(string strArchiveFileName, string strMainControllerLogsPath)
        {
            try
            {
                // The old archive is deleted before the path check. With a blank logs path, the
                // previous archive is removed and nothing replaces it.
                if (File.Exists(strArchiveFileName))
                {
                    File.Delete(strArchiveFileName);
                }

                if (!string.IsNullOrWhiteSpace(strMainControllerLogsPath))
                {
                    // The ZipArchive owns the FileStream, so disposing the archive also writes the
                    // zip directory and closes the file.
                    ZipArchive zip = new ZipArchive(new FileStream(strArchiveFileName, FileMode.Create), ZipArchiveMode.Create);
                    AddFilesToArchive(strMainControllerLogsPath, ref zip);
                    zip.Dispose();
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Delete the controller logs from the specified directory.
        /// </summary>
        /// <param name="strMainControllerLogsPath">Path to the directory where the controller logs reside.</param>
        /// <param name="strFileBase">Difference in file name structure that the controller adds to its logs for section separation. (i.e. 'V-CASH' vs 'V-COMMAND')</param>
        protected override void ClearControllerLogs(string strMainControllerLogsPath, string strFileBase)
        {
            try
            {
                if (Directory.Exists(strMainControllerLogsPath))
                {
                    // strFileBase is used as a GetFiles search pattern, so it may hold wildcards.
                    // Only the top directory is searched.
                    string[] strLogFiles = Directory.GetFiles(strMainControllerLogsPath, strFileBase);
                    foreach (string strLogFile in strLogFiles)
                    {
                        // Each delete is wrapped on its own so that one locked file does not stop
                        // the rest from being removed.
                        try
                        {
                            File.Delete(strLogFile);
                        }
                        catch
                        {

                        }
                    }
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Create new thread for each invokation - ensure events get posted.
        /// </summary>
        /// <param name="e"></param>
        protected void InvokeErrorOccurredEvent(ErrorOccurredEventArgs e)
        {
            // Each event runs on its own new thread, so the caller never waits for handlers. Two
            // events raised one after the other may reach handlers in either order.
            new System.Threading.Thread(delegate()
            {
                // The delegate is copied to a local before the null check, so an unsubscribe
                // between the check and the call cannot leave a null to invoke.
                ErrorOccurredDelegate e1 = this.ErrorOccurred;
                if (e1 != null)
                {
                    e1.Invoke(this, e);
                }
            }).Start();
        }

        /// <summary>
        /// Create new thread for each invokation - ensure events get posted.
        /// </summary>
        /// <param name="e"></param>
        protected void InvokeCommandExecutedEvent(CommandExecutedEventArgs e)
        {
            new System.Threading.Thread(delegate()
            {
                CommandExecutedDelegate e1 = this.CommandExecuted;
                if (e1 != null)
                {
                    e1.Invoke(this, e);
                }
            }).Start();
        }

        /// <summary>
        /// Create new thread for each invokation - ensure events get posted.
        /// </summary>
        /// <param name="e"></param>
        protected void InvokeUnitEvent(UnitEventArgs e)
        {
            new System.Threading.Thread(delegate()
            {
                UnitEventDelegate e1 = this.UnitEvent;
                if (e1 != null)
                {
                    e1.Invoke(this, e);
                }
            }).Start();
        }

        /// <summary>
        /// Create new thread for each invokation - ensure events get posted.
        /// </summary>
        /// <param name="e"></param>
        protected void InvokeNoteProcessedEvent(NoteProcessedEventArgs e)
        {
            new System.Threading.Thread(delegate()
            {
                NoteProcessedDelegate e1 = this.NoteProcessed;
                if (e1 != null)
                {
                    e1.Invoke(this, e);
                }
            }).Start();
        }
       
        #endregion
    }
}
