using System;
using System.Runtime.InteropServices;

namespace WFSImplementation
{
    class WFSCDM
    {
        public const int CDM_SERVICE_OFFSET = 300;

        public const int WFS_CDM_GUIDLIGHTS_SIZE = 32;

        public enum CDM_TYPE
        {
            WFS_CDM_TYPENA = 1,
            WFS_CDM_TYPEREJECTCASSETTE,
            WFS_CDM_TYPEBILLCASSETTE,
            WFS_CDM_TYPECOINCYLINDER,
            WFS_CDM_TYPECOINDISPENSER,
            WFS_CDM_TYPERETRACTCASSETTE,
            WFS_CDM_TYPECOUPON,
            WFS_CDM_TYPEDOCUMENT,
            WFS_CDM_TYPEREPCONTAINER = 11,
            WFS_CDM_TYPERECYCLING,
            WFS_CDM_EXT_TYPERESERVOIR = 31,
            WFS_CDM_EXT_TYPEESCROW
        }

        public enum CDMInfoCommands
        {
            WFS_INF_CDM_STATUS = CDM_SERVICE_OFFSET + 1, 
            WFS_INF_CDM_CAPABILITIES,      
            WFS_INF_CDM_CASH_UNIT_INFO,    
            WFS_INF_CDM_TELLER_INFO,       
            WFS_INF_CDM_CURRENCY_EXP = CDM_SERVICE_OFFSET + 6, 
            WFS_INF_CDM_MIX_TYPES,         
            WFS_INF_CDM_MIX_TABLE,         
            WFS_INF_CDM_PRESENT_STATUS    
        }

        public enum CDMExecuteCommands
        {
            WFS_CMD_CDM_DENOMINATE = CDM_SERVICE_OFFSET + 1,  
            WFS_CMD_CDM_DISPENSE,                                       
            WFS_CMD_CDM_PRESENT,                                        
            WFS_CMD_CDM_REJECT,                                         
            WFS_CMD_CDM_RETRACT,                                        
            WFS_CMD_CDM_OPEN_SHUTTER = CDM_SERVICE_OFFSET + 7, 
            WFS_CMD_CDM_CLOSE_SHUTTER,                                
            WFS_CMD_CDM_SET_TELLER_INFO,                              
            WFS_CMD_CDM_SET_CASH_UNIT_INFO,                            
            WFS_CMD_CDM_START_EXCHANGE,                               
            WFS_CMD_CDM_END_EXCHANGE,                                 
            WFS_CMD_CDM_OPEN_SAFE_DOOR,                                 
            WFS_CMD_CDM_CALIBRATE_CASH_UNIT = CDM_SERVICE_OFFSET + 15, 
            WFS_CMD_CDM_SET_MIX_TABLE = CDM_SERVICE_OFFSET + 20, 
            WFS_CMD_CDM_RESET,                                           
            WFS_CMD_CDM_TEST_CASH_UNITS,                                  
            WFS_CMD_CDM_COUNT,                                            
            WFS_CMD_CDM_SET_GUIDANCE_LIGHT,                               
            WFS_CMD_CDM_POWER_SAVE_CONTROL,                               
            WFS_CMD_CDM_PREPARE_DISPENSE,                                 
            WFS_CMD_CDM_STATISTICS = CDM_SERVICE_OFFSET + 51,  
            WFS_CMD_CDM_READ_OPERATIONAL_LOG,                             
            WFS_CMD_CDM_READ_MECHANICAL_LOG,                             
            WFS_CMD_CDM_EXT_SAVE_BVINFO,                                 
            WFS_CMD_CDM_EXT_COUNT = CDM_SERVICE_OFFSET + 90,  
            WFS_CMD_CDM_EXT_COUNT2,                                      
            WFS_CMD_CDM_EXT_PRESENT,                                     
            WFS_CMD_CDM_EXT_SEQ_START,                                  
            WFS_CMD_CDM_EXT_SEQ_END                                     
            
        }

        public enum CDMMessages
        {
            WFS_SYSE_HARDWARE_ERROR = 2,
            WFS_SRVE_CDM_SAFEDOOROPEN = CDM_SERVICE_OFFSET + 1, 
            WFS_SRVE_CDM_SAFEDOORCLOSED,           
            WFS_USRE_CDM_CASHUNITTHRESHOLD,        
            WFS_SRVE_CDM_CASHUNITINFOCHANGED,      
            WFS_SRVE_CDM_TELLERINFOCHANGED,        
            WFS_EXEE_CDM_DELAYEDDISPENSE,          
            WFS_EXEE_CDM_STARTDISPENSE,            
            WFS_EXEE_CDM_CASHUNITERROR,            
            WFS_SRVE_CDM_ITEMSTAKEN,               
            WFS_EXEE_CDM_PARTIALDISPENSE,          
            WFS_EXEE_CDM_SUBDISPENSEOK,            
            WFS_SRVE_CDM_ITEMSPRESENTED = CDM_SERVICE_OFFSET + 13, 
            WFS_SRVE_CDM_COUNTS_CHANGED, 
            WFS_EXEE_CDM_INCOMPLETEDISPENSE,       
            WFS_EXEE_CDM_NOTEERROR,                
            WFS_SRVE_CDM_MEDIADETECTED,            
            WFS_EXEE_CDM_INPUT_P6,                 
            WFS_SRVE_CDM_DEVICEPOSITION,           
            WFS_SRVE_CDM_POWER_SAVE_CHANGE,        
            WFS_SRVE_CDM_NOTESTORED = CDM_SERVICE_OFFSET + 50,      
            WFS_SRVE_CDM_NOTESTORED2,              
            WFS_SRVE_CDM_NOTEDATA                  
        }      



        public enum WFS_CDM_CUERROR
        {
            WFS_CDM_CASHUNITEMPTY = 1,
            WFS_CDM_CASHUNITERROR,
            WFS_CDM_CASHUNITFULL = 4,
            WFS_CDM_CASHUNITLOCKED,
            WFS_CDM_CASHUNITINVALID,
            WFS_CDM_CASHUNITCONFIG,
            WFS_CDM_CASHUNITNOTCONF
        }

        public enum WFS_CDM_DEVICE_POS
        {
            WFS_CDM_DEVICEINPOSITION, 
            WFS_CDM_DEVICENOTINPOSITION, 
            WFS_CDM_DEVICEPOSUNKNOWN, 
            WFS_CDM_DEVICEPOSNOTSUPP
        }

        public enum WFS_CDM_DEVICE_STATUS
        {
            WFS_CDM_DEVONLINE,
            WFS_CDM_DEVOFFLINE,
            WFS_CDM_DEVPOWEROFF,
            WFS_CDM_DEVNODEVICE,
            WFS_CDM_DEVHWERROR,
            WFS_CDM_DEVUSERERROR,
            WFS_CDM_DEVBUSY,
            WFS_CDM_DEVFRAUDATTEMPT,
            WFS_CDM_DEVPOTENTIALFRAUD
        }

        public enum WFS_CDM_DEVICE_TYPE
        {
            WFS_CDM_TELLERBILL = 0,     
            WFS_CDM_SELFSERVICEBILL,       
            WFS_CDM_TELLERCOIN,            
            WFS_CDM_SELFSERVICECOIN,       
        }

        public enum WFS_CDM_EXCHANGE_TYPE
        {
            WFS_CDM_EXBYHAND = 1,     
            WFS_CDM_EXTOCASSETTES         
        }

        public enum WFS_CDM_IM_STACKER
        {
            WFS_CDM_ISEMPTY = 0,     
            WFS_CDM_ISNOTEMPTY,          
            WFS_CDM_ISNOTEMPTYCUST,      
            WFS_CDM_ISNOTEMPTYUNK,       
            WFS_CDM_ISUNKNOWN,           
            WFS_CDM_ISNOTSUPPORTED       
        } 

        public enum WFS_CDM_NOTE_ERROR
        {
            WFS_CDM_DOUBLENOTEDETECTED = 1,     //! Note Error: Double note detected. 
            WFS_CDM_LONGNOTEDETECTED,           //! Note Error: Long note detected. / Too long note detected. 
            WFS_CDM_SKEWEDNOTE,                 //! Note Error: Skewed note detected. / Skewed item detected. 
            WFS_CDM_INCORRECTCOUNT,             //! Note Error: Incorrect count. 
            WFS_CDM_NOTESTOOCLOSE,              //! Note Error: Notes have been manipulated. / Items presented too close together. 
            WFS_CDM_OTHERNOTEERROR,             //! Note Error: Other note error. 
            WFS_CDM_SHORTNOTEDETECTED           //! Note Error: Too small document detected. 
        }

        public enum WFS_CDM_RETRACT_ACTIONS
        {
            WFS_CDM_PRESENT = 1,     
            WFS_CDM_RETRACT = 2,         
            WFS_CDM_REJECT = 4,           
            WFS_CDM_NOTSUPP = 8,          
            WFS_CDM_ITEMCASSETTE = 16         
        }

        public enum WFS_CDM_RETRACT_AREAS
        {
            WFS_CDM_RA_RETRACT = 1,     
            WFS_CDM_RA_TRANSPORT,       
            WFS_CDM_RA_STACKER = 4,       
            WFS_CDM_RA_REJECT = 8,        
            WFS_CDM_RA_NOTSUPP = 16,       
            WFS_CDM_RA_ITEMCASSETTE = 32,       

            WFS_CDM_RA_ITEMCASSETTE2 = 4096,
            WFS_CDM_RA_ITEMCASSETTE3,
            WFS_CDM_RA_ITEMCASSETTE4,
            WFS_CDM_RA_ITEMCASSETTE5,
            WFS_CDM_RA_ITEMCASSETTE6
        }

        public enum WFS_CDM_STATE
        {
            WFS_CDM_STATCUOK = 0,          
            WFS_CDM_STATCUFULL,          
            WFS_CDM_STATCUHIGH,          
            WFS_CDM_STATCULOW,           
            WFS_CDM_STATCUEMPTY,         
            WFS_CDM_STATCUINOP,          
            WFS_CDM_STATCUMISSING,       
            WFS_CDM_STATCUNOVAL,         
            WFS_CDM_STATCUNOREF,         
            WFS_CDM_STATCUMANIP           
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct      WFSCDMCAPS                        /* WFS_INF_CDM_CAPABILITIES  */
        {
            public ushort  wClass;                          /* dev class */
            public ushort  fwType;                          /* dev type */
            public ushort  wMaxDispenseItems;               /* maximum number of items per dispense operation */
            public Int32   bCompound;                         /* dispenser compounds items */
            public Int32   bShutter;                          /* dev has input shutter */
            public Int32   bShutterControl;                   /* can WFS_CMD_CDM_OPEN_SHUTTER be used */
            public ushort  fwRetractAreas;                  /* retraction areas available for use with action control */
            public ushort  fwRetractTransportActions;       /* possible dev actions in retract area: transport */
            public ushort  fwRetractStackerActions;         /* possible dev actions in retract area: stacker */
            public Int32   bSafeDoor;                         /* dev has a separate safe door */
            public Int32   bCashBox;                          /* dev has a cash box */
            public Int32   bIntermediateStacker;              /* dev has an intermediate stacker */
            public Int32   bItemsTakenSensor;                 /* dev has sensor to detect items removed from output position */
            public ushort  fwPositions;                     /* possible positions where items can be presented or mechanism's accepting
                                                                   or dispensing items can be moved */
            public ushort  fwMoveItems;                     /* possible move item actions */
            public ushort  fwExchangeType;                  /* which type of lib2lib exchange this device supports */
            public IntPtr  lpszExtra;                         /* list of vendor-specific, customer group version or other extended information */

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = WFS_CDM_GUIDLIGHTS_SIZE, ArraySubType = UnmanagedType.U4)]
            public uint[] dwGuidLights;                      /* Guidance Light support */
            
            public Int32 bPowerSaveControl;                   /* Power Saving support */
 
            public Int32 bPrepareDispense;                    /* Item cassettes pre-dispense feature */
 }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct WFSCDMDENOMINATE                       /* WFS_CDM_DENOMINATE */
        {
            [MarshalAs(UnmanagedType.U2)]
            public UInt16 usTellerID;                     /* teller ID */
            [MarshalAs(UnmanagedType.U2)]
            public ushort usMixNumber;                    /* mix number or algorithm; values given as hexadecimal constants. */
            public IntPtr lpDenomination;                   /* denomination structure */
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct WFSCDMDENOMINATION                        /* denomination */
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3, ArraySubType = UnmanagedType.I1)]
            public byte[] cCurrencyID;                          /* currency identifier */
            public uint ulAmount;                               /* amount currency code specified */
            public ushort usCount;                              /* count of values in list */
            public IntPtr lpulValues;                            /* pointer to array of numbers of each cash unit item or coin */
            public uint ulCashBox;                              /* cash box value */
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct WFSCDMDEVICEPOSITION                    /* WFS_SRVE_CDM_DEVICEPOSITION */
        {
            public ushort wPosition;                           /* reported device position */
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct WFSCDMDISPENSE                          /* WFS_CDM_DISPENSE */
        {
            [MarshalAs(UnmanagedType.U2)]
            public UInt16 usTellerID;                     /* teller ID */
            [MarshalAs(UnmanagedType.U2)]
            public ushort usMixNumber;                    /* mix number or algorithm */
            [MarshalAs(UnmanagedType.U2)]
            public ushort fwPosition;                     /* dispenser output position */
            [MarshalAs(UnmanagedType.I4)]
            public int bPresent;                          /* present notes at output position following dispense? */
            public IntPtr lpDenomination;                   /* denomination structure */
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct WFSCDMCALIBRATE                         /* WFS_CMD_CDM_CALIBRATE_CASH_UNIT */
        {
            public ushort usNumber;                        /* number of cash unit to calibrate */
            public ushort usNumOfBills;                    /* number of bills to be used for cash unit calibration. May
                                                              be zero for total count. */
            public IntPtr lpPosition;                        /* for loading starting of WFS_CMD_CDM_COUNT command, optional */
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct WFSCDMCASHUNIT                          /* WFS_CDM_CASHUNIT */
        {
            public ushort usNumber;                        /* cash unit number */
            public ushort usType;                          /* cash unit type */
            public IntPtr lpszCashUnitName;                  /* name associated with cash unit */

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5, ArraySubType = UnmanagedType.I1)]
            public byte[] cUnitID;                             /* cash unit identifier */

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3, ArraySubType = UnmanagedType.I1)]
            public byte[] cCurrencyID;                         /* currency for this cash unit */
            public uint ulValues;                           /* the value of each item of a currency, if a cash unit.
                                                               The value of all coins accepted if a coin dispenser is
                                                               reported. Zero if currency not ident */
            public uint ulInitialCount;                     /* count completely replenished (full), decremented for each item/coin
                                                               diverted to reject, increased by each item/coin loaded. Also
                                                               increased for items/coins when device transferred to cash unit
                                                               when close shutter comes when in dispense position. */
            public uint ulCount;                            /* number of items or amount of coins left in the device */
            public uint ulRejectCount;                      /* number of items or coins dispensed to the reject bin (not transferred
                                                               to physical cash unit although included in overall cash unit values) */
            public uint ulMinimum;                          /* minimum number of items or amount of coins which should be in
                                                               the device */
            public uint ulMaximum;                          /* maximum number of items or amount of coins that can be present
                                                               in the device */
            public Int32 bAppLock;                                /* if TRUE, cash unit locked by the application */
            public ushort usStatus;                        /* cash unit status */
            public ushort usNumPhysicalCUs;                /* number of physical cash unit units that make up this cash
                                                              unit */
            public IntPtr lppPhysical;                          /* list of physical cash unit statistics describing the individual
                                                              physical cash units that make up this cash unit */

            /*  the following extra fields included for cash unit accounting :
             */
            public uint ulDispensedCount;                           /* number of items or amount of coins dispensed since the last gshCDM_cashUnitAccounting call
                                                                * for this error only, this value will also be available to the application
                                                                * in WFS_EXEE_CDM_CASHUNITERROR OR WFS_EXEE_CDM_DELAYEDDISPENSE event */
            public uint ulPresentedCount;                           /* number of items or amount of coins presented but not taken and retracted to a cash unit
                                                                * since the last gshCDM_cashUnitAccounting call */
            public uint ulRetractedCount;                       /* single integer representing number of items or amount of coins refused and retracted to one or more cash units
                                                                * since the last gshCDM_cashUnitAccounting call */
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct WFSCDMCHANGECASHINFO                    /* change cash unit information */
        {
            public IntPtr lpDenomination;                   /* denomination structure */
            public ushort usCount;                          /* number of logical cash units affected */
            public IntPtr lplChangeValues;                  /* pointer to array of new logical cash unit values */
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct WFSCDMCOUNT                             /* WFS_CMD_CDM_COUNT */
        {
            public ushort usNumPhysicalCUs;                 /* number of physical cash unit records being reported */
            public IntPtr lppCountedPhysCUs;                /* pointer to array of number of items added and/or removed
                                                               for all physical cash units attached */
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct WFSCDMCOUNTEDPHYSCU                     /* WFS_CMD_CDM_COUNT */
        {
            public IntPtr lpPhysicalPositionName;           /* identifies physical cash unit */

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5, ArraySubType = UnmanagedType.I1)]
            public byte[] cUnitId;                             /* unit identifier for physical cash unit */
            
            [MarshalAs(UnmanagedType.U4)]
            public uint ulDispensed;                            /* for self-service dev, if items are counted back into a cash unit, it will
                                                               report the number of items dispensed from cash unit. The number of coins
                                                               that are given to the user. The counted back amount is contained in the
                                                               usCounted field. The location of the retracted items can be determined
                                                               by comparing the counted and dispensed values. This value is not defined 
                                                               (zero) for teller devices. */

            [MarshalAs(UnmanagedType.U4)]
            public uint ulCounted;                              /* for self-service dev, total items counted back into this cash unit during
                                                               a WFS_CMD_CDM_COUNT command for teller devices, total notes or
                                                               coins counted out. */

            [MarshalAs(UnmanagedType.U2)]
            public ushort usPStatus;                            /* status of the physical cash unit, 0 = OK, else error as reported by
                                                               CDMGetStatus */
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct WFSCDMCOUNTSCHANGED                     /* WFS_SRVE_CDM_COUNTS_CHANGED */
        {
            public ushort usCount;                          /* number of cash units affected */
            public IntPtr lpusCUNumList;                    /* list of cash unit numbers affected */
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct WFSCDMCUERROR                           /* WFS_EXEE_CDM_CASHUNITERROR */
        {
            public ushort wFailure;                        /* See values for execute event WFS_EXEE_CDM_CASHUNITERROR in
                                                              [Ref. 7] */
            public IntPtr lpCashUnit;                       /* Pointer to a WFS_CDM_CASHUNIT structure. */
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct WFSCDMCUINFO                            /* format of WFS_INF_CDM_CASH_UNIT_INFO */
        {
            public ushort usTellerID;                      /* teller identifier always zero for self-service devices */
            public ushort usCount;                         /* number of cash unit structures passed */
            public IntPtr lppList;                          /* pointer to NULL-terminated array of WFSCDMCASHUNIT
                                                               structures */
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct WFSCDMCURRENCYEXP                       /* WFS_INF_CDM_CURRENCY_EXP */
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3, ArraySubType = UnmanagedType.I1)]
            public byte[] cCurrencyID;                         /* ISO 4217 currency identifier */

            public Int16 sExponent;                         /* exponent to be applied for currency */
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct WFSCDMITEMNUMBER                         /* a Item Number. */
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3, ArraySubType = UnmanagedType.I1)]
            public byte[] cCurrencyID;                          /* currency of item */

            [MarshalAs(UnmanagedType.U4)]
            public uint ulValues;                               /* amount per item */

            [MarshalAs(UnmanagedType.U2)]
            public ushort usRelease;                            /* release part of item */

            [MarshalAs(UnmanagedType.U4)]
            public uint ulCount;                                /* Subtotal amount */

            [MarshalAs(UnmanagedType.U2)]
            public ushort usNumber;                             /* count of items */
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct WFSCDMITEMNUMBERLIST                     /* Denomination structure array */
        {
            public ushort usNumOfItemNumbers;               /* number of item number lists being reported */
            public IntPtr lppItemNumber;                    /* number of item numbers being reported list */
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct WFSCDMITEMPOSITION        /* format of WFS_CMD_CDM_MOVE_ITEMS */
        {
            public ushort usNumber;        /* number to move */
            public IntPtr lpRetractArea;    /* retract area */
            public ushort fwOutputPosition; /* output position */
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct WFSCDMMIXROW                             /* WFS_CDM_MIXROW */
        {
            public uint ulAmount;                           /* amount of mix algorithm */
            public IntPtr lpusMixture;                      /* this field overloaded with usExchange (defined for the 
                                                               related cash unit). A non-zero value means this note /coin
                                                               denomination is used in determing the mix of notes/coins
                                                               to exchange for each row */
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct WFSCDMMIXTABLE                          /* One or more WFS_CDM_MIXROW structures joined together in a pointer set ended by a NULL pointer */
        {
            public ushort usMixNumber;                      /* mix number or algorithm */
            public IntPtr lpszName;                          /* name associated with mix */
            public ushort usRows;                           /* number of rows in the mix table */
            public ushort usCols;                           /* number of columns in the mix table */
            public IntPtr lpulMixHeader;                    /* pointer to array containing cash unit numbers defined for
                                                               each of the columns in lpusMixture */
            public IntPtr lppMixRows;                       /* pointer to array of mix algorithm rows */
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct WFSCDMMIXTYPE                            /* WFS_CDM_MIXTYPE */
        {
            [MarshalAs(UnmanagedType.U2)]
            public UInt16 usMixNumber;                    /* mix number or algorithm; values given as hexadecimal constants. */
            [MarshalAs(UnmanagedType.U2)]
            public ushort usMixType;                      /* type of mix algorithm */
            [MarshalAs(UnmanagedType.U2)]
            public ushort usSubType;                      /* content of if supported, otherwise zero */
            [MarshalAs(UnmanagedType.SysInt)]
            public IntPtr lpszName;                       /* name associated with mix algorithm */
        }

        [StructLayout(LayoutKind.Explicit)]
        public struct WFSCDMOUTPOS                            /* current position status */
        {
            [FieldOffset(0)]
            public ushort fwPosition;                       /* the exit/entry position */
            [FieldOffset(2)]
            public ushort fwShutter;                        /* status of input shutter */
            [FieldOffset(4)]
            public ushort fwPositionStatus;                 /* output position status */
            [FieldOffset(6)]
            public ushort fwTransport;                      /* transport status */
            [FieldOffset(8)]
            public ushort fwTransportStatus;                /* transport status */
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct WFSCDMPHCU                              /* Physical cash unit information */
        {
            public IntPtr lpPhysicalPositionName;           /* identifies physical cash unit */

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5, ArraySubType = UnmanagedType.I1)]
            public byte[] cUnitID;                             /* unit identifier for physical cash unit */
            public uint ulInitialCount;                     /* The initial number of notes or amount of coins loaded into the cash unit */
            public uint ulCount;                            /* Count of notes or amount of coins in the physical cash unit */
            public uint ulRejectCount;                      /* count of notes or amount of coins accepted but not dispensed, already included in cassette item or coin count */
            public uint ulMaximum;                          /* maximum number of notes or amount of coins that can be stored in this physical cash unit */
            public ushort usPStatus;                        /* status of the physical cash unit, see WFS_CDM_...PSTATOK table.
                                                                WFS_CDM_PSTATOK cash unit is present that has a PositionName
                                                                and is in correct position. Hardware sensor instances only state if sensor covered. */
            public Int32 bHardwareSensor;                         /* TRUE if level sensors are hardware sensors since the last WFS_INF_CDM_STATUS
                                                              call, FALSE if based on the ulInitialCount and ulCount. */
            public uint ulDispensedCount;                   /* number of items or amount of coins dispensed from physical cash unit cassette */
            public uint ulPresentedCount;                   /* For BRM & Recycling, the number of notes or amount of coins counted into
                                                              this physical cash unit which were identified as being between note/coin unit
                                                              (teller devices) or between pick and retract (selfservice devices) */
            public uint ulRetractedCount;                   /* For BRM & Recycling, the number of notes or amount of coins counted into
                                                              this physical cash unit which were identified as being within the
                                                              note/coin unit */
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct WFSCDMPHYSICALCU                        /* Physical cash unit */
        {
            public Int32 bEmptyAll;                               /* if TRUE, all notes/coins contained in this cash unit should be emptied */
            public ushort fwPosition;                       /* position of cash unit moves to during WFS_CMD_CDM_END_EXCHANGE */
            public IntPtr lpPhysicalPositionName;           /* pointer to cash unit physical position name */
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct WFSCDMPOWERSAVECONTROL                  /* WFS_CMD_CDM_POWER_SAVE_CONTROL */
        {
            public ushort usMaxPowerSaveRecoveryTime;        /* Maximum recovery time to activate */
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct WFSCDMPOWERSAVECHANGE                  /* WFS_SRVE_CDM_POWER_SAVE_CHANGE */
        {
            public ushort usPowerSaveRecoveryTime;
           
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct WFSCDMPREPAREDISPENSE                  /* WFS_CMD_CDM_PREPAREDISPENSE */
        {
            public ushort wAction;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct WFSCDMPRESENTSTATUS                    /* WFS_INF_CDM_PRESENT_STATUS */
        {
            public IntPtr lpDenomination;                    /* Pointer to WFS_CDM_DENOMINATION structure */
            public ushort wPresentState;                     /* Present State */
            public IntPtr lpszExtra;                         /* Reserved for future use */
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct WFSCDMRETRACT                           /* WFS_CMD_CDM_RETRACT/WFS_CMD_CDM_REJECT */
        {
            [MarshalAs(UnmanagedType.U2)]
            public ushort fwOutputPosition;               /* position items were removed from */
            [MarshalAs(UnmanagedType.U2)]
            public ushort usRetractArea;                  /* retract area items were presented to or removed from; only used
                                                               by the CDM to return a value to the application if fInputOuputPosition is
                                                               equal to WFS_CDM_POSRETRACT. For checkpoints the service will
                                                               return WFS_CDM_RA_TRANSPORT */
            [MarshalAs(UnmanagedType.U2)]
            public ushort usIndex;                        /* Retract Cashunit index */
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct WFSCDMSETGUIDLIGHT                     /* WFS_CMD_CDM_SET_GUIDANCE_LIGHT */
        {
            public ushort wGuidLight;                        /* Attribute */
            public uint dwCommand;                          /* Command */
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct WFSCDMSTARTEX                           /* WFS_CMD_CDM_START_EXCHANGE */
        {
            [MarshalAs(UnmanagedType.U2)]
            public ushort fwExchangeType;                 /* see constants defined above the structure */
            [MarshalAs(UnmanagedType.U2)]
            public ushort usTellerID;                     /* teller identifier */
            [MarshalAs(UnmanagedType.U2)]
            public ushort usCount;                        /* if fwExchangeType is equal to WFS_CDM_EXTOCASSETTES cash
                                                               unit numbers to be exchanged; otherwise zero */
            [MarshalAs(UnmanagedType.SysInt)]
            public IntPtr lpusCUNumList;                  /* if fwExchangeType is equal to WFS_CDM_EXTOCASSETTES list
                                                               of cash unit numbers to be exchanged; otherwise NULL */
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct WFSCDMSTATUS                            /* WFS_INF_CDM_STATUS */
        {
            public ushort fwDevice;                         /* See values for fwDevice */
            public ushort fwSafeDoor;                       /* See values for fwSafeDoor */
            public ushort fwDispenser;                      /* See values for fwDevice */
            public ushort fwIntermediateStacker;            /* See values for fwIntermediateStacker */
            public IntPtr lppPositions;                     /* See values for lppPositions. These are device-specific positions */
            public IntPtr lpszExtra;                        /* List of vendor dependent strings with a specific key name and
                                                               value. Multiple (key & value) pairs are allowed.
                                                               The delimiter between each (key & value) pair is a semi-colon
                                                               and between the key and the value is an equals sign. Following
                                                               is an example of a string containing (key & value) pairs:
                                                               ”keyvalue1=test1;keyvalue2;keyvalue3=test3” */

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = WFS_CDM_GUIDLIGHTS_SIZE, ArraySubType = UnmanagedType.U4)]
            public uint[] dwGuidLights;                      /* array of Guidance lights with wGuidLight/wGuidence as the Attribute and command */

            [MarshalAs(UnmanagedType.U2)]
            public ushort wDevicePosition;                   /* reported device position */

            [MarshalAs(UnmanagedType.U4)]
            public uint usPowerSaveRecoveryTime;               /* Actual number of seconds until the device can be used*/

        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct WFSCDMTELLERDETAILS                     /* Execute command input/output buffer */
        {
            public ushort usTellerID;                      /* Teller ID for Execute command input parameter */
            public uint ulInputPosition;                    /* Input position for input parameter */
            public ushort fwOutputPosition;                 /* Output position for input parameter */
            public IntPtr lppTellerTotals;                   /* Returned array of Teller Totals that are pointed to by
                                                                the returned TellerDetails structures */
        }

        public struct WFSCDMTELLERINFO                        /* WFS_INF_CDM_TELLER_INFO */
        {
            public ushort usTellerID;                      /* teller identifier */
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3, ArraySubType = UnmanagedType.I1)]
            public byte[] cCurrencyID;                         /* currency associated with teller */
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct WFSCDMTELLERTOTALS                      /* Execute command input/output buffer */
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3, ArraySubType = UnmanagedType.I1)]
            public byte[] cCurrencyID;                         /* Currency of totals */
            public uint ulItemsReceived;                   /* Number of notes received */
            public uint ulItemsDispensed;                    /* Number of notes dispensed */
            public uint ulCoinsReceived;                     /* Number of coins received */
            public uint ulCoinsDispensed;                    /* Number of coins dispensed */
            public uint ulCashBoxReceived;                   /* cash box value received */
            public uint ulCashBoxDispensed;                  /* cash box value dispensed */
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct WFSCDMTELLERUPDATE                      /* Execute command input/output buffer */
        {
            public ushort usAction;                         /* Flag specifying the action to be taken */
            public IntPtr lpTellerDetails;                /* Pointer to the Teller Details structure (wfsCDMTellerDetails) */
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct WFSCDMEXTCOUNT2                         /* WFS_CMD_CDM_EXT_COUNT2 */
        {
            public IntPtr lpusNumbers;                      /* Array of cash unit numbers for which to start the count operation. */
            public uint ulCount;                            /* Number of elements in array referenced by lpusNumbers.  */
        }
    }


}
