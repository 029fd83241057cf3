/*
 * Holds the numeric codes and fixed memory layouts that managed code shares with a native cash-in
 * module service. Command, query and event codes are a small index added to a class base of 1300,
 * so the three kinds reuse the same numbers and are told apart only by their enum type. Further
 * enums give the values for status, capability and request fields, some as ordinals and some as
 * bit flags. The structs match native records byte for byte with one-byte packing: fixed arrays
 * are stored inline, and lists and text are reached through pointer fields. Nothing here keeps
 * state or runs logic.
 */
using System;
using System.Runtime.InteropServices;

namespace WFSImplementation
{
    /// <summary>
    /// Declared without an access modifier, so the class is internal, and its public nested enums
    /// and structs can be reached only inside this assembly. It holds only constants and nested
    /// type declarations, so it serves purely as a container for the definitions below.
    /// </summary>
    class WFSCIM
    {
        #region Value
        /// <summary>
        /// Length of the guidance-light arrays. The dwGuidLights fields in WFSCIMCAPS and
        /// WFSCIMSTATUS write the literal 32 in their SizeConst instead of this constant, so
        /// changing this value leaves those layouts unchanged.
        /// </summary>
        public const int WFS_CIM_GUIDLIGHTS_SIZE = 32;
        /// <summary>
        /// Class number of this service. It is multiplied by 100 below to form the base for every
        /// class-specific code.
        /// </summary>
        public const int WFS_SERVICE_CLASS_CIM = 13;
        /// <summary>
        /// Evaluates to 13 × 100 = 1300. Every command, query and event code below, except
        /// WFS_SYSE_HARDWARE_ERROR, is 1300 plus a small index; for example WFS_CMD_CIM_RESET is
        /// 1300 + 13 = 1313. These are constant expressions, so a change to the class number moves
        /// every derived code with it.
        /// </summary>
        public const int CIM_SERVICE_OFFSET    = (WFS_SERVICE_CLASS_CIM * 100);

        #endregion
        #region enum

        /// <summary>
        /// Codes for execute requests. The same numbers also appear in CIMInfoCommands and
        /// CIMMessages; 1301 is both WFS_CMD_CIM_CASH_IN_START and WFS_INF_CIM_STATUS. A raw
        /// integer therefore cannot say which kind of request it came from, so keep it typed or
        /// carry its kind alongside it.
        /// </summary>
        public enum CIMExecuteCommands
        {
            /// <summary>
            /// Indexes 1 to 26 give the consecutive codes 1301 to 1326. Indexes 27 to 50 are not
            /// assigned in this enum, so casting 1327 to 1350 gives a value that matches no named
            /// member.
            /// </summary>
            WFS_CMD_CIM_CASH_IN_START              = (CIM_SERVICE_OFFSET + 1),
            WFS_CMD_CIM_CASH_IN                    = (CIM_SERVICE_OFFSET + 2),
            WFS_CMD_CIM_CASH_IN_END                = (CIM_SERVICE_OFFSET + 3),
            WFS_CMD_CIM_CASH_IN_ROLLBACK           = (CIM_SERVICE_OFFSET + 4),
            WFS_CMD_CIM_RETRACT                    = (CIM_SERVICE_OFFSET + 5),
            WFS_CMD_CIM_OPEN_SHUTTER               = (CIM_SERVICE_OFFSET + 6),
            WFS_CMD_CIM_CLOSE_SHUTTER              = (CIM_SERVICE_OFFSET + 7),
            WFS_CMD_CIM_SET_TELLER_INFO            = (CIM_SERVICE_OFFSET + 8),
            WFS_CMD_CIM_SET_CASH_UNIT_INFO         = (CIM_SERVICE_OFFSET + 9),
            WFS_CMD_CIM_START_EXCHANGE             = (CIM_SERVICE_OFFSET + 10),
            WFS_CMD_CIM_END_EXCHANGE               = (CIM_SERVICE_OFFSET + 11),
            WFS_CMD_CIM_OPEN_SAFE_DOOR             = (CIM_SERVICE_OFFSET + 12),
            WFS_CMD_CIM_RESET                      = (CIM_SERVICE_OFFSET + 13),
            WFS_CMD_CIM_CONFIGURE_CASH_IN_UNITS    = (CIM_SERVICE_OFFSET + 14),
            WFS_CMD_CIM_CONFIGURE_NOTETYPES        = (CIM_SERVICE_OFFSET + 15),
            WFS_CMD_CIM_CREATE_P6_SIGNATURE        = (CIM_SERVICE_OFFSET + 16),
            WFS_CMD_CIM_SET_GUIDANCE_LIGHT         = (CIM_SERVICE_OFFSET + 17),
            WFS_CMD_CIM_CONFIGURE_NOTE_READER      = (CIM_SERVICE_OFFSET + 18),
            WFS_CMD_CIM_COMPARE_P6_SIGNATURE       = (CIM_SERVICE_OFFSET + 19),
            WFS_CMD_CIM_POWER_SAVE_CONTROL         = (CIM_SERVICE_OFFSET + 20),
            WFS_CMD_CIM_REPLENISH                  = (CIM_SERVICE_OFFSET + 21),
            WFS_CMD_CIM_SET_CASH_IN_LIMIT          = (CIM_SERVICE_OFFSET + 22),
            WFS_CMD_CIM_CASH_UNIT_COUNT            = (CIM_SERVICE_OFFSET + 23),
            WFS_CMD_CIM_DEVICE_LOCK_CONTROL        = (CIM_SERVICE_OFFSET + 24),
            WFS_CMD_CIM_SET_MODE                   = (CIM_SERVICE_OFFSET + 25),
            WFS_CMD_CIM_PRESENT_MEDIA              = (CIM_SERVICE_OFFSET + 26),
                                                 
            /// <summary>
            /// Extension commands start at index 51 (1351). After 57 (1357), indexes 58 to 69 are
            /// skipped, and the numbering resumes at 70 (1370).
            /// </summary>
            WFS_CMD_CIM_EXT_SAVE_BVINFO           = (CIM_SERVICE_OFFSET + 51),
            WFS_CMD_CIM_EXT_CC_MOVE               = (CIM_SERVICE_OFFSET + 52),
            WFS_CMD_CIM_EXT_FLOAD_NOTESN          = (CIM_SERVICE_OFFSET + 53),
            WFS_CMD_CIM_EXT_SAVESTATS             = (CIM_SERVICE_OFFSET + 54),
            WFS_CMD_CIM_EXT_REPLENISH             = (CIM_SERVICE_OFFSET + 55),
            WFS_CMD_CIM_EXT_PREPARE_DISPENSE      = (CIM_SERVICE_OFFSET + 56),
            WFS_CMD_CIM_EXT_IMAGEDATA             = (CIM_SERVICE_OFFSET + 57),
            /// <summary>
            /// Indexes 70 to 76 (1370 to 1376) hold one consecutive block. WFS_CMD_CIM_EXT_CC_MOVE2
            /// at 1376 is a separate code from WFS_CMD_CIM_EXT_CC_MOVE at 1352, not an alias of it.
            /// </summary>
            WFS_CMD_CIM_EXT_SET_MODULE_ID_NUMBER  = (CIM_SERVICE_OFFSET + 70),
            WFS_CMD_CIM_EXT_SET_SCO_ID_SERIAL_NUM = (CIM_SERVICE_OFFSET + 71),
            WFS_CMD_CIM_EXT_WRITE_MODULE_INFO     = (CIM_SERVICE_OFFSET + 72),
            WFS_CMD_CIM_EXT_SET_FIXED_KEY         = (CIM_SERVICE_OFFSET + 73),
            WFS_CMD_CIM_EXT_SET_ENCRYPT_KEY       = (CIM_SERVICE_OFFSET + 74),
            WFS_CMD_CIM_EXT_NOTEDATA              = (CIM_SERVICE_OFFSET + 75),
            WFS_CMD_CIM_EXT_CC_MOVE2              = (CIM_SERVICE_OFFSET + 76),

            /// <summary>
            /// After a gap from 77 to 83, numbering picks up at 84 (1384) and 85 (1385), then jumps
            /// to 91 (1391).
            /// </summary>
            WFS_CMD_CIM_SET_VALIDATION_LEVEL      = (CIM_SERVICE_OFFSET + 84),
            WFS_CMD_CIM_FORCE_CASH_IN             = (CIM_SERVICE_OFFSET + 85),
            WFS_CMD_CIM_EXT_CASH_IN               = (CIM_SERVICE_OFFSET + 91),
            WFS_CMD_CIM_EXT_CASSETTE_CONTROL      = (CIM_SERVICE_OFFSET + 92),
            WFS_CMD_CIM_EXT_DD_START              = (CIM_SERVICE_OFFSET + 93),
            WFS_CMD_CIM_EXT_DD                    = (CIM_SERVICE_OFFSET + 94),
            WFS_CMD_CIM_EXT_DD_END                = (CIM_SERVICE_OFFSET + 95),
            WFS_CMD_CIM_EXT_DD_RETURN             = (CIM_SERVICE_OFFSET + 96),
            WFS_CMD_CIM_EXT_SET_STACKER_ID        = (CIM_SERVICE_OFFSET + 97),
            /// <summary>
            /// WFS_CMD_CIM_CASH_IN_START_EX is 1398, which is unrelated numerically to
            /// WFS_CMD_CIM_CASH_IN_START at 1301. Code that branches on one value does not match
            /// the other.
            /// </summary>
            WFS_CMD_CIM_CASH_IN_START_EX          = (CIM_SERVICE_OFFSET + 98),
            WFS_CMD_CIM_EXT_NOTE_COUNT            = (CIM_SERVICE_OFFSET + 99),
            /// <summary>
            /// Index 100 gives 1400. The highest code in this enum is
            /// WFS_CMD_CIM_EXT_ERASE_FRUMEMORY at 1308 + 100 = 1408, well within 16 bits.
            /// </summary>
            WFS_CMD_CIM_EXT_CASH_IN_CONTINUE      = (CIM_SERVICE_OFFSET + 100),
            WFS_CMD_CIM_EXT_CASH_IN_RETURN        = (CIM_SERVICE_OFFSET + 101),
            WFS_CMD_CIM_EXT_SN_IMAGE              = (CIM_SERVICE_OFFSET + 102),
            WFS_CMD_CIM_EXT_IMAGEDATA_MULTI       = (CIM_SERVICE_OFFSET + 103),
            WFS_CMD_CIM_EXT_SEQ_START             = (CIM_SERVICE_OFFSET + 104),
            WFS_CMD_CIM_EXT_SEQ_END               = (CIM_SERVICE_OFFSET + 105),
            WFS_CMD_CIM_EXT_WRITE_FRUMEMORY       = (CIM_SERVICE_OFFSET + 106),
            WFS_CMD_CIM_EXT_READ_FRUMEMORY        = (CIM_SERVICE_OFFSET + 107),
            WFS_CMD_CIM_EXT_ERASE_FRUMEMORY       = (CIM_SERVICE_OFFSET + 108),

        }

        /// <summary>
        /// Information query codes, on the same 1300 base as the execute commands. Indexes 1 to 14
        /// (1301 to 1314) are consecutive. After those, only 51 (1351) and 54 (1354) are defined,
        /// so 1315 to 1350, 1352 and 1353 match no member.
        /// </summary>
        public enum CIMInfoCommands
        {
            WFS_INF_CIM_STATUS               = (CIM_SERVICE_OFFSET + 1),
            WFS_INF_CIM_CAPABILITIES         = (CIM_SERVICE_OFFSET + 2),
            WFS_INF_CIM_CASH_UNIT_INFO       = (CIM_SERVICE_OFFSET + 3),
            WFS_INF_CIM_TELLER_INFO          = (CIM_SERVICE_OFFSET + 4),
            WFS_INF_CIM_CURRENCY_EXP         = (CIM_SERVICE_OFFSET + 5),
            WFS_INF_CIM_BANKNOTE_TYPES       = (CIM_SERVICE_OFFSET + 6),
            WFS_INF_CIM_CASH_IN_STATUS       = (CIM_SERVICE_OFFSET + 7),
            WFS_INF_CIM_GET_P6_INFO          = (CIM_SERVICE_OFFSET + 8),
            WFS_INF_CIM_GET_P6_SIGNATURE     = (CIM_SERVICE_OFFSET + 9),
            WFS_INF_CIM_GET_ITEM_INFO        = (CIM_SERVICE_OFFSET + 10),
            WFS_INF_CIM_POSITION_CAPABILITIES = (CIM_SERVICE_OFFSET + 11),
            WFS_INF_CIM_REPLENISH_TARGET     = (CIM_SERVICE_OFFSET + 12),
            WFS_INF_CIM_DEVICELOCK_STATUS    = (CIM_SERVICE_OFFSET + 13),
            WFS_INF_CIM_CASH_UNIT_CAPABILITIES = (CIM_SERVICE_OFFSET + 14),
            /// <summary>
            /// 1351 is also the value of WFS_CMD_CIM_EXT_SAVE_BVINFO and WFS_SRVE_CIM_NOTESTORED2.
            /// Only the enum type separates them.
            /// </summary>
            WFS_INF_CIM_EXT_GET_IOPORT       = (CIM_SERVICE_OFFSET + 51),
            WFS_INF_CIM_IMAGE_REQUEST        = (CIM_SERVICE_OFFSET + 54),
        }

        /// <summary>
        /// Event codes. Every member except WFS_SYSE_HARDWARE_ERROR is 1300 plus an index, which
        /// gives 1301 to 1320 and 1350 to 1353.
        /// </summary>
        public enum CIMMessages
        {

            /// <summary>
            /// Set to the literal 2 with no class offset, so it is the only member outside the 1300
            /// range. It stays 2 even if WFS_SERVICE_CLASS_CIM changes.
            /// </summary>
            WFS_SYSE_HARDWARE_ERROR = 2,
            WFS_SRVE_CIM_SAFEDOOROPEN = (CIM_SERVICE_OFFSET + 1),
            WFS_SRVE_CIM_SAFEDOORCLOSED = (CIM_SERVICE_OFFSET + 2),
            WFS_USRE_CIM_CASHUNITTHRESHOLD = (CIM_SERVICE_OFFSET + 3),
            WFS_SRVE_CIM_CASHUNITINFOCHANGED = (CIM_SERVICE_OFFSET + 4),
            WFS_SRVE_CIM_TELLERINFOCHANGED = (CIM_SERVICE_OFFSET + 5),
            WFS_EXEE_CIM_CASHUNITERROR = (CIM_SERVICE_OFFSET + 6),
            WFS_SRVE_CIM_ITEMSTAKEN = (CIM_SERVICE_OFFSET + 7),
            WFS_SRVE_CIM_COUNTS_CHANGED = (CIM_SERVICE_OFFSET + 8),
            WFS_EXEE_CIM_INPUTREFUSE = (CIM_SERVICE_OFFSET + 9),
            WFS_SRVE_CIM_ITEMSPRESENTED = (CIM_SERVICE_OFFSET + 10),
            WFS_SRVE_CIM_ITEMSINSERTED = (CIM_SERVICE_OFFSET + 11),
            WFS_EXEE_CIM_NOTEERROR = (CIM_SERVICE_OFFSET + 12),
            WFS_EXEE_CIM_SUBCASHIN = (CIM_SERVICE_OFFSET + 13),
            WFS_SRVE_CIM_MEDIADETECTED = (CIM_SERVICE_OFFSET + 14),
            WFS_EXEE_CIM_INPUT_P6 = (CIM_SERVICE_OFFSET + 15),
            WFS_EXEE_CIM_INFO_AVAILABLE = (CIM_SERVICE_OFFSET + 16),
            WFS_EXEE_CIM_INSERTITEMS = (CIM_SERVICE_OFFSET + 17),
            WFS_SRVE_CIM_DEVICEPOSITION = (CIM_SERVICE_OFFSET + 18),
            WFS_SRVE_CIM_POWER_SAVE_CHANGE = (CIM_SERVICE_OFFSET + 19),
            WFS_EXEE_CIM_INCOMPLETEREPLENISH = (CIM_SERVICE_OFFSET + 20),
            /// <summary>
            /// After index 20 (1320), numbering jumps to 50 (1350), so 1321 to 1349 match no
            /// member.
            /// </summary>
            WFS_SRVE_CIM_NOTESTORED = (CIM_SERVICE_OFFSET + 50),
            WFS_SRVE_CIM_NOTESTORED2 = (CIM_SERVICE_OFFSET + 51),
            WFS_SRVE_CIM_NOTEDATA = (CIM_SERVICE_OFFSET + 52),
            WFS_EXEE_CIM_GO_STOP_REQUEST = (CIM_SERVICE_OFFSET + 53),
        }

        // values for the fwType field of the WFSCIMCAPS  structure

        public enum CIM_TYPE
        {
            /// <summary>
            /// The standard unit types are the ordinals 1 to 6, written in hex. They are not bits,
            /// so 0x0003 is a type of its own and not WFS_CIM_TYPERECYCLING combined with
            /// WFS_CIM_TYPECASHIN.
            /// </summary>
            WFS_CIM_TYPERECYCLING = 0x0001,
            WFS_CIM_TYPECASHIN = 0x0002,
            WFS_CIM_TYPEREPCONTAINER = 0x0003,
            WFS_CIM_TYPERETRACTCASSETTE = 0x0004,
            WFS_CIM_TYPEREJECT = 0x0005,
            WFS_CIM_TYPECDMSPECIFIC = 0x0006,
            /// <summary>
            /// The extension types use decimal 21 and 22, which leaves 7 to 20 unassigned.
            /// </summary>
            WFS_CIM_EXT_TYPERESERVOIR = 21,
            WFS_CIM_EXT_TYPEESCROW = 22,
        }


        // values of WFS_CIM_ACCEPTOR_STATUS field returned in the fwAcceptor 
        // field of WFS_CIM_STATUS structure
        public enum WFS_CIM_ACCEPTOR_STATUS
        {
            /// <summary>
            /// Consecutive values 0 to 3. A status word holding 4 or more converts to an unnamed
            /// value.
            /// </summary>
            WFS_CIM_ACCOK = 0,
            WFS_CIM_ACCCUSTATE = 1,
            WFS_CIM_ACCCUSTOP = 2,
            WFS_CIM_ACCCUUNKNOWN = 3

        }

        // values of WFS_CIM_CAPS_MIX_MODE field returned in the wMixedMode 
        // field of WFS_CIM_CAPABILITIES structure
        public enum WFS_CIM_CAPS_MIX_MODE
        {
            WFS_CIM_MIXEDMEDIANOTSUPP = 0,
            /// <summary>
            /// Has no initializer, so it takes 1, the value after WFS_CIM_MIXEDMEDIANOTSUPP.
            /// </summary>
            WFS_CIM_IPMMIXEDMEDIA

        }

        // values of WFS_CIM_CAP_COUNT_ACTION field
        public enum WFS_CIM_CAP_COUNT_ACTION
        {
            WFS_CIM_COUNTNOTSUPP = 0,
            /// <summary>
            /// Implicit numbering gives WFS_CIM_COUNTINDIVIDUAL the value 1 and WFS_CIM_COUNTALL
            /// the value 2.
            /// </summary>
            WFS_CIM_COUNTINDIVIDUAL,
            WFS_CIM_COUNTALL

        }

        // values of WFS_CIM_CASHIN_STATUS field returned in the wStatus 
        // field of WFS_CIM_CASH_IN_STATUS structure
        public enum WFS_CIM_CASHIN_STATUS
        {
            /// <summary>
            /// Values run from 0 to 5 in declaration order: CIOK 0, CIROLLBACK 1, CIACTIVE 2,
            /// CIRETRACT 3, CIUNKNOWN 4, CIRESET 5. A member inserted in the middle would renumber
            /// every later member, and they would no longer match the native numbers.
            /// </summary>
            WFS_CIM_CIOK = 0,
            WFS_CIM_CIROLLBACK,
            WFS_CIM_CIACTIVE,
            WFS_CIM_CIRETRACT,
            WFS_CIM_CIUNKNOWN,
            WFS_CIM_CIRESET

        }


        /* values of WFS_CIM_CUERROR structure for report CASH_UNIT_ERROR */
        public enum WFS_CIM_CUERROR
        {
            /// <summary>
            /// Starts at 1, so the ten failure codes run from 1 to 10, and a value of 0 matches no
            /// member.
            /// </summary>
            WFS_CIM_CASHUNITEMPTY = 1,
            WFS_CIM_CASHUNITERROR,
            WFS_CIM_CASHUNITFULL,
            WFS_CIM_CASHUNITLOCKED,
            WFS_CIM_CASHUNITNOTCONF,
            WFS_CIM_CASHUNITINVALID,
            WFS_CIM_CASHUNITCONFIG,
            WFS_CIM_FEEDMODULEPROBLEM,
            WFS_CIM_CASHUNITPHYSICALLOCKED,
            WFS_CIM_CASHUNITPHYSICALUNLOCKED,
        };


        // values of WFS_CIM_DD_MODE field
        public enum WFS_CIM_DD_MODE
        {
            /// <summary>
            /// WFS_CIM_DD_RETURN is 0, and WFS_CIM_DD_REJECT takes 1 implicitly.
            /// </summary>
            WFS_CIM_DD_RETURN = 0,
            WFS_CIM_DD_REJECT

        }

        //Settings of "wPosition" - Device Position.
        public enum WFS_CIM_DEVICE_POSITION
        {
            /// <summary>
            /// Values 0 to 3 in declaration order, ending with WFS_CIM_DEVICEPOSNOTSUPP at 3.
            /// </summary>
            WFS_CIM_DEVICEINPOSITION = 0,
            WFS_CIM_DEVICENOTINPOSITION,
            WFS_CIM_DEVICEPOSUNKNOWN,
            WFS_CIM_DEVICEPOSNOTSUPP
        }

        /// <summary>
        /// Declaration order does not follow numeric order in this enum, so read the values, not
        /// the positions.
        /// </summary>
        public enum WFS_CIM_DEVICE_STATUS
        {
            /// <summary>
            /// Implicit numbering gives ONLINE 0, OFFLINE 1, POWEROFF 2 and NODEVICE 3.
            /// </summary>
            WFS_CIM_DEVONLINE = 0,
            WFS_CIM_DEVOFFLINE,
            WFS_CIM_DEVPOWEROFF,
            WFS_CIM_DEVNODEVICE,
            /// <summary>
            /// USERERROR is set to 5 and HWERROR to 4, although HWERROR is listed after it. BUSY is
            /// set to 6, and the implicit counter continues from there, so FRAUDATTEMPT is 7 and
            /// POTENTIALFRAUD is 8. Reordering these lines would change the last two numbers unless
            /// explicit values are added.
            /// </summary>
            WFS_CIM_DEVUSERERROR = 5,
            WFS_CIM_DEVHWERROR = 4,
            WFS_CIM_DEVBUSY = 6,
            WFS_CIM_DEVFRAUDATTEMPT,
            WFS_CIM_DEVPOTENTIALFRAUD

        }

        // values of WFS_CIM_DEVICE_TYPE field
        public enum WFS_CIM_DEVICE_TYPE
        {
            /// <summary>
            /// Values 0 to 3 in declaration order.
            /// </summary>
            WFS_CIM_TELLERBILL = 0,
            WFS_CIM_SELFSERVICEBILL,
            WFS_CIM_TELLERCOIN,
            WFS_CIM_SELFSERVICECOIN

        }


        // values of WFS_CIM_EXCHANGE field returned in the fwExchangeType 
        // field of WFS_CIM_START_EX.
        public enum WFS_CIM_EXCHANGE_TYPE
        {
            /// <summary>
            /// Single-bit values that can be combined with |. The enum has no [Flags] attribute, so
            /// ToString on a combination such as WFS_CIM_EXBYHAND | WFS_CIM_DEPOSITINTO (0x0009)
            /// prints 9 rather than member names.
            /// </summary>
            WFS_CIM_EXBYHAND = 0x0001,
            WFS_CIM_EXTOCASSETTES = 0x0002,
            WFS_CIM_CLEARRECYCLER = 0x0004,
            WFS_CIM_DEPOSITINTO = 0x0008,
            /// <summary>
            /// WFS_CIM_PURGE is bit 12 (0x1000), so bits 4 to 11 are unused in this enum.
            /// </summary>
            WFS_CIM_PURGE = 0x1000

        }


        // values of WFS_CIM_EXT_STACKER_STATUS field returned in the 
        // fwIntermediateStacker field of WFS_CIM_STATUS structure
        public enum WFS_CIM_IM_STACKER_STATUS
        {
            /// <summary>
            /// Implicit numbering gives ISEMPTY 0, ISNOTEMPTY 1 and ISFULL 2. ISUNKNOWN is set to
            /// 4, which skips 3, and ISNOTSUPPORTED follows as 5.
            /// </summary>
            WFS_CIM_ISEMPTY = 0,
            WFS_CIM_ISNOTEMPTY,
            WFS_CIM_ISFULL,
            WFS_CIM_ISUNKNOWN = 4,
            WFS_CIM_ISNOTSUPPORTED

        }


        // values of WFS_CIM_INPUTREFUSE_REASON field
        public enum WFS_CIM_INPUTREFUSE_REASON
        {
            /// <summary>
            /// Reasons run from 1 to 11 in declaration order, from WFS_CIM_CASHINUNITFULL to
            /// WFS_CIM_LIMITOVERAMOUNT. Zero is not a named reason.
            /// </summary>
            WFS_CIM_CASHINUNITFULL = 1,
            WFS_CIM_INVALIDBILL,
            WFS_CIM_NOBILLSTODEPOSIT,
            WFS_CIM_DEPOSITFAILURE,
            WFS_CIM_COMMINPCOMPFAILURE,
            WFS_CIM_STACKERFULL,
            WFS_CIM_FOREIGN_ITEMS_DETECTED,
            WFS_CIM_INVALIDBUNCH,
            WFS_CIM_COUNTERFEIT,
            WFS_CIM_LIMITOVERTOTALITEMS,
            WFS_CIM_LIMITOVERAMOUNT

        }


        // values of WFS_CIM_ITEM_INFO_TYPE field
        public enum WFS_CIM_ITEM_INFO_TYPE
        {
            /// <summary>
            /// Starts at 1, so WFS_CIM_ITEM_SIGNATURE takes 2.
            /// </summary>
            WFS_CIM_ITEM_SERIALNUMBER = 1, /* WFS_INF_CIM_GET_ITEM_INFO only     */
            WFS_CIM_ITEM_SIGNATURE	      /* WFS_INF_CIM_GET_ITEM_INFO only     */

        }


        // values of WFS_CIM_ITEM_TYPE field returned in the fwItemType 
        // field of WFS_CIM_CASH_IN structure
        public enum WFS_CIM_ITEM_TYPE
        {
            /// <summary>
            /// One bit per item category, from 0x0001 to 0x0020, so several categories can be OR-ed
            /// into one value. For example, WFS_CIM_CITYPALL | WFS_CIM_CITYPUNFIT is 0x0003. Test
            /// for a single category with a bitwise AND, not with equality.
            /// </summary>
            WFS_CIM_CITYPALL = 0x0001,
            WFS_CIM_CITYPUNFIT = 0x0002,
            WFS_CIM_CITYPINDIVIDUAL = 0x0004,
            WFS_CIM_CITYPLEVEL3 = 0x0008,
            WFS_CIM_CITYPLEVEL2 = 0x0010,
            WFS_CIM_CITYPIPM = 0x0020

        }


        // values of WFS_CIM_NOTE_ERROR structure for report NOTE_ERROR event
        public enum WFS_CIM_NOTE_ERROR
        {
            /// <summary>
            /// Codes 1 to 7 in declaration order, so WFS_CIM_SHORTNOTEDETECTED is 7.
            /// </summary>
            WFS_CIM_DOUBLENOTEDETECTED = 1,
            WFS_CIM_LONGNOTEDETECTED,
            WFS_CIM_SKEWEDNOTE,
            WFS_CIM_INCORRECTCOUNT,
            WFS_CIM_NOTESTOOCLOSE,
            WFS_CIM_OTHERNOTEERROR,
            WFS_CIM_SHORTNOTEDETECTED

        }


        // values of WFS_CIM_NOTE_READER_STATUS field returned in the 
        // fwBanknoteReader field of WFS_CIM_STATUS structure
        public enum WFS_CIM_NOTE_READER_STATUS
        {
            /// <summary>
            /// Values 0 to 3 in declaration order.
            /// </summary>
            WFS_CIM_BNROK = 0,
            WFS_CIM_BNRINOP,
            WFS_CIM_BNRUNKNOWN,
            WFS_CIM_BNRNOTSUPPORTED

        }


        // values of WFS_CIM_P6SIGNATURE_LEVEL field
        public enum WFS_CIM_NOTE_CATEGORY
        {
            /// <summary>
            /// Explicit values 2 to 5, with no member for 0 or 1.
            /// </summary>
            WFS_CIM_NC_2ND_CATEGORY = 2,
            WFS_CIM_NC_3RD_CATEGORY = 3,
            WFS_CIM_NC_GENUINE = 4,
            WFS_CIM_NC_DAMAGED = 5
        }

        /// <summary>
        /// Levels 2, 3 and 4 share their numbers with the first three WFS_CIM_NOTE_CATEGORY
        /// members. The two enums are distinct types, though, and comparing them needs a cast.
        /// </summary>
        public enum WFS_CIM_P6SIGNATURE_LEVEL
        {
            WFS_CIM_LEVEL_2 = 2,
            WFS_CIM_LEVEL_3 = 3,
            WFS_CIM_LEVEL_4 = 4

        }


        // values of the fwUsage field of the WFS_CIM_POSCAPS structure.
        public enum WFS_CIM_POS_CAP_USAGE
        {
            /// <summary>
            /// Bits 1, 2 and 4 can share one usage word; for example, 0x0005 sets both
            /// WFS_CIM_POSIN and WFS_CIM_POSROLLBACK.
            /// </summary>
            WFS_CIM_POSIN = 0x0001,
            WFS_CIM_POSREFUSE = 0x0002,
            WFS_CIM_POSROLLBACK = 0x0004

        }


        // values of WFS_CIM_POS_INFO_BUNCH field returned in the wAdditionalBunches
        // field of WFS_CIM_POSITION_INFO structure
        public enum WFS_CIM_POS_INFO_BUNCH
        {
            /// <summary>
            /// Starts at 1: ADDBUNCHNONE 1, ADDBUNCHONEMORE 2 and ADDBUNCHUNKNOWN 3.
            /// </summary>
            WFS_CIM_ADDBUNCHNONE = 1,
            WFS_CIM_ADDBUNCHONEMORE,
            WFS_CIM_ADDBUNCHUNKNOWN

        }


        // values of WFS_CIM_POS_TYPE field
        public enum WFS_CIM_POS_TYPE
        {
            /// <summary>
            /// Output positions occupy bits 7 to 13 (0x80 to 0x2000), and input positions occupy
            /// bits 0 to 6 (1 to 64). One 16-bit word can therefore hold input and output bits
            /// together; for example, WFS_CIM_POSINFRONT | WFS_CIM_POSOUTFRONT is 0x1020. The
            /// largest value, 0x2000, still fits a UInt16 field.
            /// </summary>
            WFS_CIM_POSOUTLEFT = 0x80,
            WFS_CIM_POSOUTRIGHT = 0x100,
            WFS_CIM_POSOUTCENTER = 0x200,
            WFS_CIM_POSOUTTOP = 0x400,
            WFS_CIM_POSOUTBOTTOM = 0x800,
            WFS_CIM_POSOUTFRONT = 0x1000,
            WFS_CIM_POSOUTREAR = 0x2000,
            /// <summary>
            /// Zero means that no position bit is set. The input members that follow are written in
            /// decimal but are the same single bits.
            /// </summary>
            WFS_CIM_POSNULL = 0,
            WFS_CIM_POSINLEFT  = 1,    /* left input position        */
            WFS_CIM_POSINRIGHT = 2,         /* right input position       */
            WFS_CIM_POSINCENTER = 4, /* center input position      */
            WFS_CIM_POSINTOP = 8,     /* top input position         */
            WFS_CIM_POSINBOTTOM = 16,   /* bottom input position      */
            WFS_CIM_POSINFRONT = 32,    /* front input position       */
            WFS_CIM_POSINREAR  = 64  /* rear input position        */

        }


        // values of WFS_CIM_RETRACT_ACTIONS field
        public enum WFS_CIM_RETRACT_ACTIONS
        {
            /// <summary>
            /// Single bits 1 to 16, one per action, so several actions can be combined in one
            /// value.
            /// </summary>
            WFS_CIM_PRESENT = 1,
            WFS_CIM_RETRACT = 2,
            WFS_CIM_NOTSUPP = 4,
            WFS_CIM_REJECT = 8,
            WFS_CIM_BILLCASSETTES = 16

        }


        // values of WFS_CIM_RETRACT_AREAS field
        public enum WFS_CIM_RETRACT_AREAS
        {
            /// <summary>
            /// WFS_CIM_RA_INVALID is 0, and the next six members are the single bits 1 to 32.
            /// </summary>
            WFS_CIM_RA_INVALID = 0,
            WFS_CIM_RA_RETRACT = 1,
            WFS_CIM_RA_TRANSPORT = 2,
            WFS_CIM_RA_STACKER = 4,
            WFS_CIM_RA_BILLCASSETTES = 8,
            WFS_CIM_RA_NOTSUPP = 16,
            WFS_CIM_RA_REJECT = 32,
            /// <summary>
            /// The BILLCASSETTES2 to BILLCASSETTES6 members run consecutively from 0x1000 to 0x1004
            /// instead of being separate bits. As a result, 0x1001 has the same bits as
            /// WFS_CIM_RA_BILLCASSETTES2 | WFS_CIM_RA_RETRACT. Compare these members as whole
            /// values, not with bit tests.
            /// </summary>
            WFS_CIM_RA_BILLCASSETTES2 = 0x1000,
            WFS_CIM_RA_BILLCASSETTES3 = 0x1001,
            WFS_CIM_RA_BILLCASSETTES4 = 0x1002,
            WFS_CIM_RA_BILLCASSETTES5 = 0x1003,
            WFS_CIM_RA_BILLCASSETTES6 = 0x1004,

        }


        // values of WFS_CIM_SAFE_DOOR_STATUS field returned in the 
        // fwSafeDoor field of WFS_CIM_STATUS structure
        public enum WFS_CIM_SAFE_DOOR_STATUS
        {
            /// <summary>
            /// Starts at 1: DOORNOTSUPPORTED 1, DOOROPEN 2, DOORCLOSED 3 and DOORUNKNOWN 4. Zero
            /// matches no member.
            /// </summary>
            WFS_CIM_DOORNOTSUPPORTED = 1,
            WFS_CIM_DOOROPEN,
            WFS_CIM_DOORCLOSED,
            WFS_CIM_DOORUNKNOWN

        }

        // values of WFS_CIM_SHUTTER_STATUS field
        public enum WFS_CIM_SHUTTER_STATUS
        {
            /// <summary>
            /// Values 0 to 4 in declaration order. Because WFS_CIM_SHTCLOSED is 0, a
            /// zero-initialised field reads as closed.
            /// </summary>
            WFS_CIM_SHTCLOSED = 0,
            WFS_CIM_SHTOPEN,
            WFS_CIM_SHTJAMMED,
            WFS_CIM_SHTUNKNOWN,
            WFS_CIM_SHTNOTSUPPORTED

        }

        // ** Unit Identifier Command 
        // Acceptor Module 
        // Top Module 
        // Special Module 01 
        // Special Module 02 
        // Special Module 03 
        // Load Cassette 01 
        // Load Cassette 02 
        // Cash Box 01 
        // Cash Box 02 
        // Exception Box 01 
        // Exception Box 02 
        // Reject Area of Recycle Module#1 
        // Reject Area of Recycle Module#2 
        // Reject Area of Recycle Module#3 
        // Reject Area of Load Cassette 01 
        // Reject Area of Load Cassette 02 
        // Reject Area of CashBox 01 
        // Reject Area of CashBox 02 
        // Reject Area of Exception Box 01 
        // Reject Area of Exception Box 02 
        // Special Load Cassette 03 
        // Cash Box 03 
        // Reject Area of Load Cassette 03 
        // Reject Area of CashBox 03 

        public enum WFS_CIM_SPEC_MODULE
        {
            /// <summary>
            /// Numbers 1 to 23 with no zero member, so default(WFS_CIM_SPEC_MODULE) is unnamed. The
            /// MID members are 1 to 10, 20 and 21, and the FRM members are 11 to 19, 22 and 23. The
            /// members ending in 3 sit after 19 instead of beside their counterparts, so neither
            /// group forms one contiguous range.
            /// </summary>
            WFS_MID_TOP_MODULE = 1,
            WFS_MID_RECYMODULE1 = 2,
            WFS_MID_RECYMODULE2 = 3,
            WFS_MID_RECYMODULE3 = 4,
            WFS_MID_LOADCASSETTE1 = 5,
            WFS_MID_LOADCASSETTE2 = 6,
            WFS_MID_CASHBOX1 = 7,
            WFS_MID_CASHBOX2 = 8,
            WFS_MID_EXCEPTIONBOX1 = 9,
            WFS_MID_EXCEPTIONBOX2 = 10,
            WFS_FRM_RECYMODULE1 = 11, /* Top Module */
            WFS_FRM_RECYMODULE2 = 12, /* Top Module */
            WFS_FRM_RECYMODULE3 = 13, /* Top Module */
            WFS_FRM_LOADCASSETTE1 = 14, /* Top Module */
            WFS_FRM_LOADCASSETTE2 = 15,  /* Top Module */
            WFS_FRM_CASHBOX1 = 16, /* Top Module */
            WFS_FRM_CASHBOX2 = 17, /* Top Module */
            WFS_FRM_EXCEPTIONBOX1 = 18, /* Top Module */
            WFS_FRM_EXCEPTIONBOX2 = 19, /* Top Module */
            WFS_MID_LOADCASSETTE3 = 20, /* Every Module */
            WFS_MID_CASHBOX3 = 21, /* Every Module */
            WFS_FRM_LOADCASSETTE3 = 22, /* Every Module */
            WFS_FRM_CASHBOX3 = 23  /* Every Module */
        }

        // values of WFS_CIM_STACKER_ITEMS_STATUS field returned in the fwStackerItems field of WFS_CIM_STATUS structure
        public enum WFS_CIM_STACKER_ITEMS_STATUS
        {
            /// <summary>
            /// CUSTOMERACCESS is 0, NOCUSTOMERACCESS 1 and ACCESSUNKNOWN 2. WFS_CIM_NOITEMS is set
            /// to 4, so 3 has no name.
            /// </summary>
            WFS_CIM_CUSTOMERACCESS = 0,
            WFS_CIM_NOCUSTOMERACCESS,
            WFS_CIM_ACCESSUNKNOWN,
            WFS_CIM_NOITEMS = 4
        }



        // values of WFS_CIM_STATE field returned in the fwRecycleBox and 
        // fwRecycleStorage fields of WFS_CIM_STATUS structure and in the 
        // fwType field of WFS_CIM_CASHUNIT structure.
        public enum WFS_CIM_STATE
        {
            /// <summary>
            /// Values 0 to 9 in declaration order. WFS_CIM_STATCUOK is 0, so a cleared field reads
            /// as OK.
            /// </summary>
            WFS_CIM_STATCUOK = 0,
            WFS_CIM_STATCUFULL,
            WFS_CIM_STATCUHIGH,
            WFS_CIM_STATCULOW,
            WFS_CIM_STATCUEMPTY,
            WFS_CIM_STATCUINOP,
            WFS_CIM_STATCUMISSING,
            WFS_CIM_STATCUNOVAL,
            WFS_CIM_STATCUNOREF,
            WFS_CIM_STATCUMANIP
        }

        #endregion

        #region Structure Values
        #region request message struct
        /// <summary>
        /// Every struct in this region except WFSCIMEXTIMAGEDATA uses Pack = 1, so fields follow
        /// one another with no padding, and a size is the plain sum of the field sizes. This struct
        /// is 2 + 4 = 6 bytes, with the signed lCount at offset 2.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct WFSCHANGENOTENUMBER
        {
            public ushort usNoteID;
            public int lCount;
        }

        /// <summary>
        /// A 2-byte count followed by an IntPtr: 6 bytes in a 32-bit process and 10 in a 64-bit
        /// one, because IntPtr follows the process width.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct WFSCHANGENOTENUMBERLIST
        {
            public ushort usNumOfNoteNumbers;
            public IntPtr lppChangeNoteNumber;
        }

        /// <summary>
        /// lCount is a C# long, which is always 8 bytes, so this layout is 2 + 8 + pointer = 14
        /// bytes in a 32-bit process and 18 in a 64-bit one. By contrast, lCount in
        /// WFSCHANGENOTENUMBER is a 4-byte int.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct WFSCHANGESEQUENSE
        {
            public ushort usNumber;
            public long lCount;
            public IntPtr lpChangeNoteNumberList;
        }

        /// <summary>
        /// 7 bytes in total: three currency bytes stored inline, then the 4-byte amount at offset
        /// 3.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack=1)]
	    public struct WFSCIMAMOUNTLIMIT
        {
            /// <summary>
            /// ByValArray keeps the three bytes inside the struct rather than behind a pointer, so
            /// this field always occupies exactly 3 bytes of the native record.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3, ArraySubType = UnmanagedType.I1)]
            public byte[] cCurrencyID;
            [MarshalAs(UnmanagedType.U4)]
            public UInt32 ulAmount;
        }

        /// <summary>
        /// In a 32-bit process the fields add up to 6 + 24 + 2 + 8 + 10 + 4 + 128 + 4 + 8 = 194
        /// bytes. The single IntPtr, lpszExtra, adds 4 bytes in a 64-bit process, for 198.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack=1)]
	    public struct WFSCIMCAPS
	    {
            public UInt16 wClass;
            public UInt16 fwType;
            public UInt16 wMaxCashInItems;
            /// <summary>
            /// Boolean capabilities are held as Int32, so they carry the native 4-byte number
            /// unchanged. Test them against 0 rather than against 1.
            /// </summary>
            public Int32 bCompound;
            public Int32 bShutter;
            public Int32 bShutterControl;
            public Int32 bSafeDoor;
            public Int32 bCashBox;
            public Int32 bRefill;
            public UInt16 fwIntermediateStacker;
            public Int32 bItemsTakenSensor;
            public Int32 bItemsInsertedSensor;
            public UInt16 fwPositions;
            public UInt16 fwExchangeType;
            public UInt16 fwRetractAreas;
            public UInt16 fwRetractTransportActions;
            public UInt16 fwRetractStackerActions;
            /// <summary>
            /// Only an address is held here, so any text stays in native memory and has to be read
            /// through a Marshal string method.
            /// </summary>
            public IntPtr lpszExtra;
            /// <summary>
            /// No ArraySubType is given, so each element marshals as its 4-byte UInt32 type: 32 × 4
            /// = 128 bytes inline.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public UInt32[] dwGuidLights;
            public uint dwItemInfoTypes;
            public Int32 bCompareSignatures;
            public Int32 bPowerSaveControl;
	    }

        /// <summary>
        /// The list address is declared UInt32, so its slot is 4 bytes in any process, unlike
        /// IntPtr fields. Using it as an address means building an IntPtr from the value. Total: 6
        /// bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack=1)]
        public struct WFSCIMCASHCAPABILITIES
        {
            [MarshalAs(UnmanagedType.U2)]
            public UInt16 usCount;
            [MarshalAs(UnmanagedType.U4)]
            public UInt32 lppCashUnitCaps;
        }

	    /// <summary>
	    /// The 32-bit layout totals 88 bytes. Its five IntPtr fields each add 4 bytes in a 64-bit
	    /// process, for 108. Here fwType and fwItemType are 4 bytes wide.
	    /// </summary>
	    [StructLayout(LayoutKind.Sequential, Pack=1)]
        public struct WFSCIMCASHIN
	    {
            public UInt16 usNumber;							
            public UInt32 fwType;						
            public UInt32 fwItemType;
            /// <summary>
            /// The five unit-id bytes sit inline at offset 10, and the three currency bytes follow
            /// at 15, so ulValues starts at offset 18.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5,ArraySubType = UnmanagedType.I1)] 
            public  byte[]  cUnitID  ;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3,ArraySubType = UnmanagedType.I1)] 
            public byte[] cCurrencyID;					
            public UInt32 ulValues;						
            public UInt32 ulCashInCount;							
            public UInt32 ulCount;							
            public UInt32 ulMaximum;	
            public UInt16 usStatus;	
            public Int32 bAppLock;							
            public IntPtr lpNoteNumberList;						
            /// <summary>
            /// With Pack = 1, the pointer after this 2-byte count starts at an unaligned offset: 46
            /// in a 32-bit process. The marshaller copies it byte-wise regardless.
            /// </summary>
            public UInt16 usNumPhysicalCUs;						
            public IntPtr lppPhysical;						
            public IntPtr lpszExtra;
            public IntPtr lpusNoteIDs; 
            public UInt16 usCDMType;
            public IntPtr lpszCashUnitName;
            public UInt32 ulInitialCount;
            public UInt32 ulDispensedCount;
            public UInt32 ulPresentedCount;
            public UInt32 ulRetractedCount;
            public UInt32 ulRejectCount;
            public UInt32 ulMinimum;
	    }

	    /// <summary>
	    /// A 2-byte count and an IntPtr: 6 bytes in a 32-bit process and 10 in a 64-bit one.
	    /// </summary>
	    [StructLayout(LayoutKind.Sequential, Pack=1)]
	    public struct WFSCIMCASHINFO
	    {
		    public UInt16 usCount;			
		    public IntPtr lppCashIn;			
	    }

	    /// <summary>
	    /// A 4-byte items limit, then a pointer. The amount limits themselves are not inline.
	    /// </summary>
	    [StructLayout(LayoutKind.Sequential, Pack=1)]
	    public struct WFSCIMCASHINLIMIT
	    {
		    public UInt32 ulTotalItemsLimit;
		    public IntPtr lpAmountLimit;
        }

	    /// <summary>
	    /// UnmanagedType.Bool makes bUseRecycleUnits a 4-byte value, so the struct is 2 + 4 + 2 + 2
	    /// = 10 bytes. The bool field makes the struct non-blittable, so it must be copied with
	    /// Marshal.StructureToPtr or PtrToStructure rather than pinned.
	    /// </summary>
	    [StructLayout(LayoutKind.Sequential, Pack=1)]
	    public struct WFSCIMCASHINSTART
	    {
        	[MarshalAs(UnmanagedType.U2)] 
            public UInt16 usTellerID	;			/* teller identification      */
		    [MarshalAs(UnmanagedType.Bool)] 
            public bool bUseRecycleUnits; /* if TRUE use units only     */
            [MarshalAs(UnmanagedType.U2)] 
            public UInt16  fwOutputPosition;		/* physical position where the items will be  */

            [MarshalAs(UnmanagedType.U2)] 
            public UInt16 fwInputPosition;		/* physical position where the input wil occur */
	    }

	    /// <summary>
	    /// Keeps the first four fields of WFSCIMCASHINSTART at the same offsets, but holds
	    /// bUseRecycleUnits as a plain Int32. It then appends dwResolution, declared UInt16 and so
	    /// 2 bytes wide, and the 4-byte bBackImage, for 16 bytes in all.
	    /// </summary>
	    [StructLayout(LayoutKind.Sequential, Pack=1)]
	    public struct WFSCIMCASHINSTARTEX
	    {
            public UInt16 usTellerID;					/* teller identification          */
		    public Int32 bUseRecycleUnits;				/* if TRUE use units only       */
		    public UInt16 fwOutputPosition;				/* physical position where the items will be  */
		    public UInt16 fwInputPosition;				/* physical position where the input will occur     */
		    public UInt16 dwResolution;					/* Image resolution dpi                             */
		    public Int32 bBackImage;						/* if TRUE back side image data gets available     */
    	}

	    /// <summary>
	    /// lpNoteNumberList is a UInt32, but lpszExtra is an IntPtr, so the size is 2 + 2 + 4 +
	    /// pointer: 12 bytes in a 32-bit process and 16 in a 64-bit one.
	    /// </summary>
	    [StructLayout(LayoutKind.Sequential, Pack=1)]
	    public struct WFSCIMCASHINSTATUS
	    {
		    public UInt16 wStatus;						/* status of the cash in operation       */
		    public UInt16 usNumOfRefused;
		    public UInt32 lpNoteNumberList;
		    public IntPtr lpszExtra;						/* Pointer to extra data                 */
    	}

	    /// <summary>
	    /// 10 bytes. Each MarshalAs matches its field's declared width, and lpusNoteIDs is a 32-bit
	    /// integer rather than an IntPtr.
	    /// </summary>
	    [StructLayout(LayoutKind.Sequential, Pack=1)]
	    public struct WFSCIMCASHINTYPE
	    {
        	[MarshalAs(UnmanagedType.U2)] 
            public UInt16 usNumber;
		    [MarshalAs(UnmanagedType.U4)] 
            public UInt32 dwType;
		    [MarshalAs(UnmanagedType.U4)] 
            public UInt32 lpusNoteIDs;
	    }

	    /// <summary>
	    /// bRetractNoteCountThresholds is a plain bool. Inside a struct, the marshaller's default
	    /// for bool is a 4-byte Win32 BOOL, so the size is 2 + 2 + 4 + 4 + pointer: 16 bytes in a
	    /// 32-bit process and 20 in a 64-bit one.
	    /// </summary>
	    [StructLayout(LayoutKind.Sequential, Pack=1)]
	    public struct WFSCIMCASHUNITCAPABILITIES
	    {
            public UInt16 usNumber;						/* cash unit number                      */
            public UInt16 usNumPhysicalCUs;					/* number of physical cash units in this cash unit */
            public UInt32 lppPhysical;						/* pointer to array of physical cash unit capability list */
            public bool bRetractNoteCountThresholds;					/* retract note threshold indicator      */
            public IntPtr lpszExtra;							/* Pointer to extra data                 */
    	}

	    /// <summary>
	    /// The pointer comes first and the 2-byte status follows it, at offset 4 in a 32-bit
	    /// process and 8 in a 64-bit one.
	    /// </summary>
	    [StructLayout(LayoutKind.Sequential, Pack=1)]
	    public struct WFSCIMCASHUNITLOCK
	    {
            public IntPtr lpPhysicalPositionName;							
            public UInt16 wCashUnitLockStatus;				
    	}

	    [StructLayout(LayoutKind.Sequential, Pack=1)]
	    public struct WFSCIMCASSETTECONTROL
	    {
            public UInt16 wAction;
	    }

	    /// <summary>
	    /// A 2-byte count and an IntPtr, in the same shape as WFSCIMCASHINFO: 6 or 10 bytes
	    /// depending on the process width.
	    /// </summary>
	    [StructLayout(LayoutKind.Sequential, Pack=1)]
	    public struct WFSCIMCHANGECASHINFO
	    {
            public UInt16 usCount;
            public IntPtr lppChangeSequense;
	    }

	    [StructLayout(LayoutKind.Sequential, Pack=1)]
	    public struct WFSCIMCONFIGURENOTEREADER 
	    {
            [MarshalAs(UnmanagedType.I4)] 
            public bool bLoadAlways;
	    }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct WFSCIMCONFIGURENOTEREADEROUT
        {
            [MarshalAs(UnmanagedType.I4)]
            public bool bRebootNecessary;
        }

	    /// <summary>
	    /// This struct holds its list address as a UInt32 (6 bytes), while WFSCIMCOUNTSCHANGED
	    /// below holds the same two fields with an IntPtr. The two match in a 32-bit process but
	    /// differ in a 64-bit one: 6 bytes against 10.
	    /// </summary>
	    [StructLayout(LayoutKind.Sequential, Pack=1)]
	    public struct WFSCIMCOUNT
        {
            public UInt16 usCount;					
            public UInt32 lpusCUNumList;
	    }

	    [StructLayout(LayoutKind.Sequential, Pack=1)]
	    public struct WFSCIMCOUNTSCHANGED
	    {
            public UInt16 usCount;		
            public IntPtr lpusCUNumList;		
	    }

	    /// <summary>
	    /// A 2-byte failure code, then a pointer at offset 2.
	    /// </summary>
	    [StructLayout(LayoutKind.Sequential, Pack=1)]
        public struct WFSCIMCUERROR
        {
            public UInt16 wFailure;	
            public IntPtr lpCashUnit;
	    }

	    /// <summary>
	    /// 5 bytes: three currency bytes and a signed 16-bit exponent at offset 3, so the exponent
	    /// can be negative.
	    /// </summary>
	    [StructLayout(LayoutKind.Sequential, Pack=1)]
        public struct WFSCIMCURRENCYEXP
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3, ArraySubType = UnmanagedType.I1)]
            public byte[] cCurrencyID;
            [MarshalAs(UnmanagedType.I2)]
            public Int16 sExponent;
	    }

	    [StructLayout(LayoutKind.Sequential, Pack=1)]
	    public struct WFSCIMDESTINATIONLIST
	    {
            public UInt16 usNumOfDestinations;			
            public IntPtr lppDestination;
	    }

	    /// <summary>
	    /// Two 2-byte action words, then a pointer at offset 4.
	    /// </summary>
	    [StructLayout(LayoutKind.Sequential, Pack=1)]
	    public struct WFSCIMDEVICELOCKCONTROL
	    {
            public UInt16 wDeviceAction;
            public UInt16 wCashUnitAction;				
            public IntPtr lppUnitLockControl;
	    }

	    /// <summary>
	    /// 6 bytes, with the lock list address held as a 32-bit integer.
	    /// </summary>
	    [StructLayout(LayoutKind.Sequential, Pack=1)]
        public struct WFSCIMDEVICELOCKSTATUS
	    {
            [MarshalAs(UnmanagedType.U2)] 
            public UInt16 wDeviceLockStatus;
            [MarshalAs(UnmanagedType.U4)] 
            public UInt32 lppCashUnitLock;
	    }

	    [StructLayout(LayoutKind.Sequential, Pack=1)]
	    public struct WFSCIMDEVICEPOSITION
	    {
            public UInt16 wPosition;
	    }

	    /// <summary>
	    /// Sixteen bytes held inline, so the struct is exactly 16 bytes.
	    /// </summary>
	    [StructLayout(LayoutKind.Sequential, Pack=1)]
	    public struct WFSCIMENCRYPTKEY
	    {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16, ArraySubType = UnmanagedType.I1)] 
            public byte[] bytSessionKey;
	    }

	    [StructLayout(LayoutKind.Sequential, Pack=1)]
        public struct WFSCIMEXTDDSTART
	    {
            public UInt16 wAction;
	    }

	    /// <summary>
	    /// Declared as bytes rather than as a string, so the 64 bytes arrive unconverted. The
	    /// reader chooses the encoding and where the text ends.
	    /// </summary>
	    [StructLayout(LayoutKind.Sequential, Pack=1)]
	    public struct WFSCIMEXTGETIOPORT
	    {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64, ArraySubType = UnmanagedType.U1)] 
            public byte[] szIOPort;
	    }

	    /// <summary>
	    /// The only struct here without a StructLayout attribute. C# structs default to sequential
	    /// layout, and with a single IntPtr field packing makes no difference, so the native shape
	    /// is one pointer.
	    /// </summary>
	    public struct WFSCIMEXTIMAGEDATA
	    {
            public IntPtr lpszPathName;
	    }

        /// <summary>
        /// WFSCIMEXTINCCMOVE2 and WFSCIMEXTINCCMOVE_G750 have identical fields: 2 + 2 + 4 + 4 = 12
        /// bytes. WFSCIMEXTINCCMOVE_G600 is the same without the trailing bCountMode, at 8 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
	    public struct WFSCIMEXTINCCMOVE2
	    {
            public UInt16 usSrcPhysicalPositionName;
		    public UInt16 usDstPhysicalPositionName;
            public UInt32 ulCount;
		    public Int32 bCountMode;
	    }
	
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
	    public struct WFSCIMEXTINCCMOVE_G600
	    {
            public UInt16 usSrcPhysicalPositionName;
		    public UInt16 usDstPhysicalPositionName;
            public UInt32 ulCount;
	    }
	
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
	    public struct WFSCIMEXTINCCMOVE_G750
	    {
            public UInt16 usSrcPhysicalPositionName;
		    public UInt16 usDstPhysicalPositionName;
            public UInt32 ulCount;
		    public Int32 bCountMode;
	    }
	
        /// <summary>
        /// Two single-byte selectors, 2 bytes in total.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct WFSCIMEXTINERASEFRUMEMORY
        {
            public byte bytLocation;
            public byte bytKindofEraseData;
        }

        /// <summary>
        /// Pack = 1 places the 8-byte ulReadOffset at offset 3, right after the three single bytes.
        /// The struct is therefore 1 + 1 + 1 + 8 + 2 = 13 bytes, with no alignment padding.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct WFSCIMEXTINREADFRUMEMORY
        {
            public byte bytLocation;
            public byte bytKindofReadData;
            public byte bytIndexofReadData;
            public UInt64 ulReadOffset;
            public UInt16 usReadSize;
        }

        /// <summary>
        /// A 2-byte source value, then a pointer at offset 2.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
	    public struct WFSCIMEXTINREPLENISH
	    {
            public UInt16 usSrcPhysicalPositionName;
		    public IntPtr lpDestinationList;
	    }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
	    public struct WFSCIMEXTNOTECOUNT
	    {
            public UInt16 usNumOfRefused;
		    public IntPtr lpNoteNumberList;
	    }
	
        /// <summary>
        /// Like WFSCIMEXTIMAGEDATA and WFSCIMEXTSAVEBVINFO, this record is a single text pointer.
        /// Only the address crosses, and the path text stays where the pointer refers.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct WFSCIMEXTNOTEDATA
        {
            public IntPtr lpszPathName;
        }
	
        /// <summary>
        /// The G600 and G750 output records share their first three fields at the same offsets:
        /// usEndStatus at 0, ulCCDispensedNotes at 2 and lpNoteNumberList at 6. The G750 form
        /// appends a 4-byte bValidation after the pointer, so reading a G600 record through the
        /// G750 type would read 4 bytes past its end.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
	    public struct WFSCIMEXTOUTCCMOVE_G600
	    {
            public UInt16 usEndStatus;
            public UInt32 ulCCDispensedNotes;
            public IntPtr lpNoteNumberList;
	    }
	
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
	    public struct WFSCIMEXTOUTCCMOVE_G750
	    {
            public UInt16 usEndStatus;
            public UInt32 ulCCDispensedNotes;
            public IntPtr lpNoteNumberList;
		    public Int32 bValidation;
	    }
	
        /// <summary>
        /// A 2-byte end status, then a pointer at offset 2.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct WFSCIMEXTOUTREPLENISH
        {
            public UInt16 usEndStatus;
            public IntPtr lpCUInfo;
        }
	
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct WFSCIMEXTSAVEBVINFO
        {
            public IntPtr lpszFileName;
        }

        /// <summary>
        /// A 2-byte count and an IntPtr: 6 or 10 bytes depending on the process width.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
	    public struct  WFSCIMEXTSNIMAGE
	    {
            public UInt16 usCount;
            public IntPtr lpSNImageData;
	    }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
	    public struct  WFSCIMFIXEDKEY
	    {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16, ArraySubType = UnmanagedType.I1)] 
            public byte[] bytFixedKey;
	    }

	    /// <summary>
	    /// 8 bytes: two 2-byte words, then a 4-byte type value at offset 4.
	    /// </summary>
	    [StructLayout(LayoutKind.Sequential, Pack=1)]
	    public struct WFSCIMGETITEMINFO
	    {
            [MarshalAs(UnmanagedType.U2)] 
            public UInt16 usLevel;
            [MarshalAs(UnmanagedType.U2)] 
            public UInt16 usIndex;
            [MarshalAs(UnmanagedType.U4)] 
            public UInt32 dwItemInfoType;
	    }

	    [StructLayout(LayoutKind.Sequential, Pack=1)]
	    public struct WFSCIMGETP6SIGNATURE
	    {
            [MarshalAs(UnmanagedType.U2)] 
            public UInt16 usLevel;
            [MarshalAs(UnmanagedType.U2)] 
            public UInt16 usIndex;
	    }

	    /// <summary>
	    /// Two pointers: 8 bytes in a 32-bit process and 16 in a 64-bit one.
	    /// </summary>
	    [StructLayout(LayoutKind.Sequential, Pack=1)]
	    public struct WFSCIMIDLIST
	    {
            public IntPtr lpSCOIdList;
            public IntPtr lpSerialNumberList;
	    }

	    [StructLayout(LayoutKind.Sequential, Pack=1)]
	    public struct WFSCIMIMAGEREQUEST
	    {
		    public IntPtr lpszImageFile;		/* Path name of the file which contains the next image data */
	    }

	    [StructLayout(LayoutKind.Sequential, Pack=1)]
	    public struct WFSCIMINCOMPLETEREPLENISH
	    {
		    public IntPtr lpReplenish;	/* destination list which is incompletely moved */
        }

	    /// <summary>
	    /// Five consecutive 2-byte words, for 10 bytes with no pointers.
	    /// </summary>
	    [StructLayout(LayoutKind.Sequential, Pack=1)]
	    public struct WFSCIMINPOS
	    {
		    public UInt16 fwPosition;						
		    public UInt16 fwShutter;							
		    public UInt16 fwPositionStatus;					
		    public UInt16 fwTransport;						
		    public UInt16 fwTransportStatus;					
	    }

	    /// <summary>
	    /// A 2-byte note id, then two pointers, the first at offset 2.
	    /// </summary>
	    [StructLayout(LayoutKind.Sequential, Pack=1)]
	    public struct WFSCIMITEMINFO
	    {
		    public UInt16 usNoteID;				
		    public IntPtr lpszSerialNumber;       
		    public IntPtr lpP6Signature;
	    }

	    [StructLayout(LayoutKind.Sequential, Pack=1)]
	    public struct WFSCIMITEMINFOSUMMARY
	    {
		    public UInt16 usLevel;
		    public UInt16 usNumOfItems;  
	    }

	    /// <summary>
	    /// The pointer sits between two 2-byte words, at offset 2, so fwOutputPosition follows at
	    /// offset 6 in a 32-bit process and 10 in a 64-bit one.
	    /// </summary>
	    [StructLayout(LayoutKind.Sequential, Pack=1)]
	    public struct WFSCIMITEMPOSITION
	    {
		    public UInt16 usNumber;					
		    public IntPtr lpRetractArea;					
		    public UInt16 fwOutputPosition; 
	    }

	    /// <summary>
	    /// 18 bytes: a 2-byte module value and 16 identifier bytes held inline.
	    /// </summary>
	    [StructLayout(LayoutKind.Sequential, Pack=1)]
	    public struct WFSCIMMODULEID
	    {
            public UInt16 wSpecMod;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16, ArraySubType = UnmanagedType.I1)] 
            public byte[] cModID;
	    }

	    /// <summary>
	    /// Holds exactly 24 WFSCIMMODULEID entries inline, 24 × 18 = 432 bytes. There is no count
	    /// field, so all 24 slots are always part of the record.
	    /// </summary>
	    [StructLayout(LayoutKind.Sequential, Pack=1)]
	    public struct WFSCIMMODULEIDLIST
	    {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 24, ArraySubType = UnmanagedType.Struct)]
            public WFSCIMMODULEID[] modID; 
	    }

	    /// <summary>
	    /// Has no pointers, so the size is the same in any process: 4 + 36 + 12 + 8 + 16 + 40 + 20
	    /// + 40 = 176 bytes.
	    /// </summary>
	    [StructLayout(LayoutKind.Sequential, Pack=1)]
	    public struct WFSCIMMODULEINFO
	    {
            public byte bytModuleSpec;					/* Module specification          */
		    /// <summary>
		    /// These three bytes push dwFeedNoOfNotes to offset 4. Removing them would shift every
		    /// later field 3 bytes earlier.
		    /// </summary>
		    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3, ArraySubType = UnmanagedType.I1)] 
            public byte[] cReserved;    
	        /* 4byte boundary         */
            public UInt32 dwFeedNoOfNotes;				/* the number of notes in feed module */
            public UInt32 dwStoredNoOfNotes;			/* the number of notes in stored module */
            public UInt32 dwNoMechanicalErr;			/* error count of forming mechanical  */
            public UInt32 dwNoStoredNotesJamErr;			/* error count of double-fed notes in the notes storing section  */
            public UInt32 dwNoFeedingNotesJamErr;			/* error count of jamming in the notes feeding section  */
            public UInt32 dwNoOccurInvalidFeed;			/* error count of occurring invalid notes in the feeding module   */
            public UInt32 dwNoPickRetry;					/* the number of retrying to pick the notes   */
            public UInt32 dwNoDegradedOpe;				/* number of times that performs the acceptance in the degenerative operation mode except the latest one   */
            public UInt32 dwReserved1;		
            /// <summary>
            /// Twelve inline bytes at offset 40, kept as raw bytes with no conversion.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12, ArraySubType = UnmanagedType.I1)] 
            public byte[] cModuleSetDate;				/* the date when the module is set in the CRM last (date and time)    */
            public UInt32 dwNoModuleSetting;				/* the count of setting in the CRM    */
            public UInt32 dwNoDegradedOpeTotal;			/* number of times that performs the acceptance in the degenerative operation mode   */
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4, ArraySubType = UnmanagedType.U4)] 
            public UInt32[] dwReserved2;		
            /// <summary>
            /// Five signed 64-bit values at offset 76. Pack = 1 leaves them unaligned, which the
            /// marshaller allows when copying.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5, ArraySubType = UnmanagedType.I8)] 
            public Int64[] llMotorActivTimes;	
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5, ArraySubType = UnmanagedType.U4)] 
            public UInt32[] dwSolenoidOpeTime;	        /* The operation time of the(5pcs) solenoid for each moudle feed mechanism     */
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10, ArraySubType = UnmanagedType.U4)] 
            public UInt32[] dwReserved3;				/* Reserved area */

	    }

	    /// <summary>
	    /// 8 bytes: two 4-byte counters.
	    /// </summary>
	    [StructLayout(LayoutKind.Sequential, Pack=1)]
	    public struct WFSCIMNOTECOUNT
	    {
            public UInt32 ulValues;
            public UInt32 ulCount;
	    }

	    /// <summary>
	    /// 6 bytes: a 2-byte note id and a 4-byte count at offset 2.
	    /// </summary>
	    [StructLayout(LayoutKind.Sequential, Pack=1)]
	    public struct WFSCIMNOTENUMBER
	    {
            [MarshalAs(UnmanagedType.U2)] 
            public UInt16 usNoteID;
            [MarshalAs(UnmanagedType.U4)]
            public UInt32 ulCount;
	    }

	    [StructLayout(LayoutKind.Sequential, Pack=1)]
	    public struct WFSCIMNOTENUMBERLIST
	    {
            public UInt16 usNumOfNoteNumbers;		
            public IntPtr lppNoteNumber;
	    }

	    /// <summary>
	    /// WFSCIMNOTESTORED and WFSCIMNOTESTOREDEX share their first seven fields at identical
	    /// offsets, with the serial-number pointer at 12, so the shorter record is a prefix of the
	    /// longer. WFSCIMNOTESTORED2 differs from the fourth field on. There, usOrientation and
	    /// usDenomination replace usNoteID, which moves usBlackListed from offset 8 to 10 and the
	    /// pointer to 14.
	    /// </summary>
	    [StructLayout(LayoutKind.Sequential, Pack=1)]
	    public struct WFSCIMNOTESTORED
	    {
            public UInt16 usSource;
            public UInt16 usDestination;
            public UInt16 usCategory;
            public UInt16 usNoteID;
            public UInt16 usBlackListed;
            public UInt16 usReasonForNoteError;
            public IntPtr lpszSerialNumber;
	    }

	    [StructLayout(LayoutKind.Sequential, Pack=1)]
	    public struct WFSCIMNOTESTORED2
	    {
            public UInt16 usSource;
            public UInt16 usDestination;
            public UInt16 usCategory;
            public UInt16 usOrientation;
            public UInt16 usDenomination;
            public UInt16 usBlackListed;
            public UInt16 usReasonForNoteError;
            public IntPtr lpszSerialNumber;
	    }

	    /// <summary>
	    /// In a 32-bit process, WFSCIMNOTESTORED is 16 bytes and this struct is 26, because five
	    /// 2-byte words follow the pointer. Each grows by 4 bytes in a 64-bit process.
	    /// </summary>
	    [StructLayout(LayoutKind.Sequential, Pack=1)]
	    public struct WFSCIMNOTESTOREDEX
	    {
            public UInt16 usSource;
            public UInt16 usDestination;
            public UInt16 usCategory;
            public UInt16 usNoteID;
            public UInt16 usBlackListed;
            public UInt16 usReasonForNoteError;
            public IntPtr lpszSerialNumber;
            public UInt16 usNoteLengthBRU;
            public UInt16 usNoteLengthBV;
            public UInt16 usNoteThicknessBV1st;
            public UInt16 usNoteThicknessBV2nd;
            public UInt16 usNoteThicknessBV3rd;
	    }

	    /// <summary>
	    /// 15 bytes: the note id, three currency bytes, a 4-byte value, a 2-byte release and a
	    /// 4-byte flag at offset 11.
	    /// </summary>
	    [StructLayout(LayoutKind.Sequential, Pack=1)]
        public struct WFSCIMNOTETYPE
	    {
            [MarshalAs(UnmanagedType.U2)]
            public UInt16 usNoteID;				    			
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3, ArraySubType = UnmanagedType.I1)] 
            public byte[] cCurrencyID;						
            [MarshalAs(UnmanagedType.U4)]
            public UInt32 ulValues;								
            [MarshalAs(UnmanagedType.U2)] 
            public UInt16 usRelease;							
            [MarshalAs(UnmanagedType.I4)]
            public Int32 bConfigured;						
	    }

	    /// <summary>
	    /// The note types sit behind a 32-bit address rather than inline, so the struct is 6 bytes.
	    /// </summary>
	    [StructLayout(LayoutKind.Sequential, Pack=1)]
        public struct WFSCIMNOTETYPELIST
	    {
            [MarshalAs(UnmanagedType.U2)]
            public UInt16 usNumOfNoteTypes;		                /* Number of note types configured           */
            [MarshalAs(UnmanagedType.U4)]
            public UInt32 lppNoteTypes;
	    }

	    /// <summary>
	    /// Three 2-byte words, for 6 bytes.
	    /// </summary>
	    [StructLayout(LayoutKind.Sequential, Pack=1)]
	    public struct WFSCIMOUTPUT
	    {
            [MarshalAs(UnmanagedType.U2)]
            public UInt16 usLogicalNumber;					
            [MarshalAs(UnmanagedType.U2)]
            public UInt16 fwPosition;						
            [MarshalAs(UnmanagedType.U2)]
            public UInt16 usNumber;				
	    }

	    /// <summary>
	    /// The index list address is a 32-bit integer, so the struct is 6 bytes in any process.
	    /// </summary>
	    [StructLayout(LayoutKind.Sequential, Pack=1)]
	    public struct WFSCIMP6COMPARERESULT
	    {
            [MarshalAs(UnmanagedType.U2)]
            public UInt16 usCount;				
            [MarshalAs(UnmanagedType.U4)]
            public UInt32 lppP6SignaturesIndex; 
	    }

	    /// <summary>
	    /// Both fields are 32-bit addresses, for 8 bytes in any process.
	    /// </summary>
	    [StructLayout(LayoutKind.Sequential, Pack=1)]
	    public struct WFSCIMP6COMPARESIGNATURE
	    {
            [MarshalAs(UnmanagedType.U4)]
            public UInt32 lppP6ReferenceSignatures;
            [MarshalAs(UnmanagedType.U4)]
            public UInt32 lppP6Signatures;
	    }

	    /// <summary>
	    /// The signature count follows the pointer rather than preceding it, so usNumOfSignatures
	    /// sits at offset 6 in a 32-bit process and at 10 in a 64-bit one.
	    /// </summary>
	    [StructLayout(LayoutKind.Sequential, Pack=1)]
	    public struct WFSCIMP6INFO
	    {
            public UInt16 usLevel;						/* P6 signature level        */
            public IntPtr lpNoteNumberList;
            public UInt16 usNumOfSignatures;				/* number of P6 signatures in the list above   */
	    }

	    /// <summary>
	    /// The signature bytes are not inline. Reading them means copying ulLength bytes from the
	    /// address in lpSignature, which sits at offset 10.
	    /// </summary>
	    [StructLayout(LayoutKind.Sequential, Pack=1)]
	    public struct WFSCIMP6SIGNATURE
	    {
            public UInt16 usNoteId;						/* Note Id                      */
            public UInt32 ulLength;						/* length of the signature data       */
            public UInt32 dwOrientation;					/* detected orientation of note       */
            public IntPtr lpSignature;					/* pointer to the signature data      */
	    }

	    /// <summary>
	    /// 12 bytes in any process, with the comparison data behind a 32-bit address.
	    /// </summary>
	    [StructLayout(LayoutKind.Sequential, Pack=1)]
	    public struct WFSCIMP6SIGNATURESINDEX
	    {
            [MarshalAs(UnmanagedType.U2)]
            public UInt16 usIndex;						/* Index of signature in the list above    */
            [MarshalAs(UnmanagedType.U2)]
            public UInt16 usConfidenceLevel;				/* confidence level of comparison (0-100)   */
            [MarshalAs(UnmanagedType.U4)]
            public UInt32 ulLength;						/* length of the comparison data       */
            [MarshalAs(UnmanagedType.U4)]
            public UInt32 lpComparisonData;				/* pointer to the comparison data     */
	    }

	    /// <summary>
	    /// In a 32-bit process this is 4 + 5 + 12 + 2 + 4 + 4 + 20 = 51 bytes. The two pointers
	    /// each add 4 bytes in a 64-bit process, for 59.
	    /// </summary>
	    [StructLayout(LayoutKind.Sequential, Pack=1)]
	    public struct WFSCIMPHCU
	    {
            public IntPtr lpPhysicalPositionName;					/* pointer to position name   */
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5, ArraySubType = UnmanagedType.I1)] 
            public byte[] cUnitID;							/* physical cash unit identification      */
            public UInt32 ulCashInCount;							/* number of cassette used for cash-ins this session    */
            public UInt32 ulCount;							/* physical count     */
            public UInt32 ulMaximum;							/* physical maximum    */
            public UInt16 usPStatus;							/* status of physical CU    */
            public Int32 bHardwareSensors;					/* TRUE = Hardware sensors present  */
            public IntPtr lpszExtra;							/* pointer to extra data    */
            public UInt32 ulInitialCount;						/* initial count       */
            public UInt32 ulDispensedCount;					/* dispensed count       */
            public UInt32 ulPresentedCount;					/* presented count       */
            public UInt32 ulRetractedCount;					/* retracted count       */
            public UInt32 ulRejectCount;						/* rejected count    */
    	}

	    /// <summary>
	    /// bHardwareSensors is a plain bool, which the marshaller treats as a 4-byte value inside a
	    /// struct. The total is 16 bytes in a 32-bit process and 24 in a 64-bit one.
	    /// </summary>
	    [StructLayout(LayoutKind.Sequential, Pack=1)]
	    public struct WFSCIMPHCUCAPABILITIES
	    {
		    public IntPtr lpPhysicalPositionName;			/* Pointer to Position name of the physical CU */
		    public UInt32 ulMaximum;					    /* physical maximum    */
		    public bool bHardwareSensors;					/* TRUE = Hardware sensors present  */
		    public IntPtr lpszExtra;						/* Pointer to extra data    */
	    }

	    [StructLayout(LayoutKind.Sequential, Pack=1)]
	    public struct WFSCIMPOSCAPABILITIES
	    {
		    public IntPtr lppPosCapabilities;	/* pointer to the array of POS capability lists  */
	    }

	    /// <summary>
	    /// The three flags are Int32, so lpszExtra starts at offset 2 + 2 + 12 + 2 = 18.
	    /// </summary>
	    [StructLayout(LayoutKind.Sequential, Pack=1)]
	    public struct WFSCIMPOSCAPS
	    {
            public UInt16 fwPosition;						
            public UInt16 fwUsage;							
            public Int32 bShutterControl;						
            public Int32 bItemsTakenSensor;					
            public Int32 bItemsInsertedSensor;					
            public UInt16 fwRetractAreas;						
            public IntPtr lpszExtra;							
	    }

	    /// <summary>
	    /// Three 2-byte words, for 6 bytes.
	    /// </summary>
	    [StructLayout(LayoutKind.Sequential, Pack=1)]
	    public struct WFSCIMPOSITIONINFO
	    {
            public UInt16 wPosition;						
            public UInt16 wAdditionalBunches;					
            public UInt16 usBunchesRemaining;				
	    }

	    [StructLayout(LayoutKind.Sequential, Pack=1)]
	    public struct WFSCIMPOWERSAVECHANGE
	    {
            public UInt16 usPowerSaveRecoveryTime;
	    }

	    [StructLayout(LayoutKind.Sequential, Pack=1)]
	    public struct WFSCIMPOWERSAVECONTROL
	    {
            public UInt16 usMaxPowerSaveRecoveryTime;
	    }

	    [StructLayout(LayoutKind.Sequential, Pack=1)]
	    public struct WFSCIMPRESENT
	    {
            public UInt16 fwPosition;					
	    }

	    /// <summary>
	    /// 6 bytes, with the target list address held as a UInt32. WFSCIMREPINFO and
	    /// WFSCIMREPINFORES below each carry one of these two fields on its own.
	    /// </summary>
	    [StructLayout(LayoutKind.Sequential, Pack=1)]
	    public struct WFSCIMREP
	    {
            [MarshalAs(UnmanagedType.U2)]
            public UInt16 usNumberSource;		
            [MarshalAs(UnmanagedType.U4)]
            public UInt32 lppReplenishTargets;     
	    }

	    [StructLayout(LayoutKind.Sequential, Pack=1)]
	    public struct WFSCIMREPINFO
	    {
            [MarshalAs(UnmanagedType.U2)]
            public UInt16 usNumberSource;		
	    }

	    [StructLayout(LayoutKind.Sequential, Pack=1)]
	    public struct WFSCIMREPINFORES
	    {
            [MarshalAs(UnmanagedType.U4)]
            public UInt32 lppReplenishTargets;     
	    }

	    [StructLayout(LayoutKind.Sequential, Pack=1)]
	    public struct WFSCIMREPINFOTARGET
	    {
            [MarshalAs(UnmanagedType.U2)]
            public UInt16 usNumberTarget;		
	    }

	    /// <summary>
	    /// 12 bytes: two 4-byte counters, then a 32-bit list address.
	    /// </summary>
	    [StructLayout(LayoutKind.Sequential, Pack=1)]
	    public struct WFSCIMREPRES
	    {
            [MarshalAs(UnmanagedType.U4)]
            public UInt32 ulNumberOfItemsRemoved;		
            [MarshalAs(UnmanagedType.U4)]
            public UInt32 ulNumberOfItemsRejected;		
            [MarshalAs(UnmanagedType.U4)]
            public UInt32 lppReplenishTargetResults;     
	    }

	    /// <summary>
	    /// bRemoveAll is marshalled as UnmanagedType.Bool, a 4-byte value, so the record is 2 + 4 +
	    /// 4 = 10 bytes.
	    /// </summary>
	    [StructLayout(LayoutKind.Sequential, Pack=1)]
	    public struct WFSCIMREPTARGET
	    {
            [MarshalAs(UnmanagedType.U2)]
            public UInt16 usNumberTarget;		
            [MarshalAs(UnmanagedType.U4)]
            public UInt32 ulNumberOfItemsToMove;  	
            [MarshalAs(UnmanagedType.Bool)]
            public bool bRemoveAll;     
	    }

	    /// <summary>
	    /// 8 bytes: two 2-byte words, then a 4-byte count.
	    /// </summary>
	    [StructLayout(LayoutKind.Sequential, Pack=1)]
	    public struct WFSCIMREPTARGETRES
	    {
            [MarshalAs(UnmanagedType.U2)]
            public UInt16 usNumberTarget;		
            [MarshalAs(UnmanagedType.U2)]
            public UInt16 usNoteID;		
            [MarshalAs(UnmanagedType.U4)]
            public UInt32 ulNumberOfItemsReceived;     
	    }

	    /// <summary>
	    /// Three 2-byte words, for 6 bytes. Each field is 16 bits wide, so values taken from the
	    /// int-based enums above need an explicit cast to fit.
	    /// </summary>
	    [StructLayout(LayoutKind.Sequential, Pack=1)]
	    public struct WFSCIMRETRACT
	    {
            [MarshalAs(UnmanagedType.U2)]
            public UInt16 fwOutputPosition;					
            [MarshalAs(UnmanagedType.U2)]
            public UInt16 usRetractArea;					
            [MarshalAs(UnmanagedType.U2)]
            public UInt16 usIndex;						
	    }

	    /// <summary>
	    /// 10 bytes: a 2-byte module value and 8 identifier bytes held inline.
	    /// </summary>
	    [StructLayout(LayoutKind.Sequential, Pack=1)]
	    public struct WFSCIMSCOID
	    {
            public UInt16 wSpecMod;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8, ArraySubType = UnmanagedType.I1)] 
            public byte[] cModID;
	    }

	    /// <summary>
	    /// 24 WFSCIMSCOID entries of 10 bytes each (240 bytes), followed by 96 more raw bytes, for
	    /// 336 bytes and no pointers.
	    /// </summary>
	    [StructLayout(LayoutKind.Sequential, Pack=1)]
	    public struct WFSCIMSCOIDLIST
	    {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 24, ArraySubType = UnmanagedType.Struct)]
            public WFSCIMSCOID[] modSCOID; 
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 96, ArraySubType = UnmanagedType.I1)] 
            public byte[] cModSCOID;
	    }

	    /// <summary>
	    /// 14 bytes, so the 24-entry list below is 24 × 14 = 336 bytes.
	    /// </summary>
	    [StructLayout(LayoutKind.Sequential, Pack=1)]
	    public struct WFSCIMSERIALNUMBER
	    {
            public UInt16 wSpecMod;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12, ArraySubType = UnmanagedType.I1)] 
            public byte[] cModID;
	    }

	    [StructLayout(LayoutKind.Sequential, Pack=1)]
	    public struct WFSCIMSERIALNUMBERLIST
	    {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 24, ArraySubType = UnmanagedType.Struct)]
            public WFSCIMSERIALNUMBER[] modSN; 
	    }

	    /// <summary>
	    /// 6 bytes: a 2-byte selector and a 4-byte command word.
	    /// </summary>
	    [StructLayout(LayoutKind.Sequential, Pack=1)]
	    public struct WFSCIMSETGUIDLIGHT
	    {
            [MarshalAs(UnmanagedType.U2)]
            public UInt16 wGuidLight;					
            [MarshalAs(UnmanagedType.U4)]
            public UInt32 dwCommand;					
	    }

	    [StructLayout(LayoutKind.Sequential, Pack=1)]
	    public struct WFSCIMSETMODE
	    {
            public UInt16 wMixedMode;					
	    }

	    /// <summary>
	    /// Four 2-byte stacker numbers, for 8 bytes.
	    /// </summary>
	    [StructLayout(LayoutKind.Sequential, Pack=1)]
	    public struct WFSCIMSTACKERID
	    {
            public UInt16 usStacker1;
            public UInt16 usStacker2;
            public UInt16 usStacker3;
            public UInt16 usStacker4;
	    }

	    /// <summary>
	    /// 14 bytes in any process, because both list addresses are held as 32-bit integers.
	    /// </summary>
	    [StructLayout(LayoutKind.Sequential, Pack=1)]
	    public struct WFSCIMSTARTEX
	    {
            [MarshalAs(UnmanagedType.U2)]
            public UInt16 fwExchangeType;					/* type of exchange interaction               */
            [MarshalAs(UnmanagedType.U2)]
            public UInt16 usTellerID;						/* teller identification                    */
            [MarshalAs(UnmanagedType.U2)]
            public UInt16 usCount;							/* number of cash unit numbers               */
            [MarshalAs(UnmanagedType.U4)]
            public UInt32 lpusCUNumList;						/* list of physical cash unit numbers        */
            [MarshalAs(UnmanagedType.U4)]
            public UInt32 lpOutput;						        /* output positions         */
	    }

	    /// <summary>
	    /// Six 2-byte status words, a 4-byte flag, two pointers, 128 bytes of guidance lights and
	    /// two more words: 156 bytes in a 32-bit process and 164 in a 64-bit one. The status words
	    /// are 16 bits wide, while the enums above are int-based, so values cross with a cast.
	    /// </summary>
	    [StructLayout(LayoutKind.Sequential, Pack=1)]
	    public struct WFSCIMSTATUS
	    {
		    public UInt16 fwDevice;						
		    public UInt16 fwSafeDoor;						
		    public UInt16 fwAcceptor;						
		    public UInt16 fwIntermediateStacker;			
		    public UInt16 fwStackerItems;					
		    public UInt16 fwBanknoteReader;   
            public Int32 bDropBox;
		    public IntPtr lppPositions;
		    public IntPtr lpszExtra;						
		    /// <summary>
		    /// Gives the same 128-byte shape as the array in WFSCIMCAPS, here with an explicit U4
		    /// element type.
		    /// </summary>
		    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32, ArraySubType = UnmanagedType.U4)]
		    public UInt32[] dwGuidLights;
		    public UInt16 wDevicePosition;				
		    public UInt16 usPowerSaveRecoveryTime;
	    }

	    /// <summary>
	    /// 10 bytes, with the totals list behind a 32-bit address.
	    /// </summary>
	    [StructLayout(LayoutKind.Sequential, Pack=1)]
	    public struct WFSCIMTELLERDETAILS
	    {
            [MarshalAs(UnmanagedType.U2)]
            public UInt16 usTellerID;				
            [MarshalAs(UnmanagedType.U2)]
            public UInt16 fwInputPosition;			
            [MarshalAs(UnmanagedType.U2)]
            public UInt16 fwOutputPosition;			
            [MarshalAs(UnmanagedType.U4)]
            public UInt32 lppTellerTotals;			
	    }

	    /// <summary>
	    /// 5 bytes: a 2-byte teller id and three currency bytes.
	    /// </summary>
	    [StructLayout(LayoutKind.Sequential, Pack=1)]
	    public struct WFSCIMTELLERINFO
	    {
            [MarshalAs(UnmanagedType.U2)]
            public UInt16 usTellerID;				
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3, ArraySubType = UnmanagedType.I1)] 
            public byte[] cCurrencyID;			
	    }

	    /// <summary>
	    /// 27 bytes: three currency bytes, then six 4-byte counters starting at offset 3.
	    /// </summary>
	    [StructLayout(LayoutKind.Sequential, Pack=1)]
	    public struct WFSCIMTELLERTOTALS
	    {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3, ArraySubType = UnmanagedType.I1)] 
            public byte[] cCurrencyID;				
            [MarshalAs(UnmanagedType.U4)]
            public UInt32 ulItemsReceived;			
            [MarshalAs(UnmanagedType.U4)]
            public UInt32 ulItemsDispensed;			
            [MarshalAs(UnmanagedType.U4)]
            public UInt32 ulCoinsReceived;			
            [MarshalAs(UnmanagedType.U4)]
            public UInt32 ulCoinsDispensed;		
            [MarshalAs(UnmanagedType.U4)]
            public UInt32 ulCashBoxReceived;			
            [MarshalAs(UnmanagedType.U4)]
            public UInt32 ulCashBoxDispensed;			
	    }

	    /// <summary>
	    /// A 2-byte action, then a pointer at offset 2.
	    /// </summary>
	    [StructLayout(LayoutKind.Sequential, Pack=1)]
	    public struct WFSCIMTELLERUPDATE
	    {
            [MarshalAs(UnmanagedType.U2)]
            public UInt16 usAction;				
            public IntPtr lpTellerDetails;			
	    }

	    /// <summary>
	    /// The pointer comes first, so the 2-byte action sits at offset 4 in a 32-bit process and 8
	    /// in a 64-bit one.
	    /// </summary>
	    [StructLayout(LayoutKind.Sequential, Pack=1)]
	    public struct WFSCIMUNITLOCKCONTROL
	    {
            public IntPtr lpPhysicalPositionName;							
            public UInt16 wUnitAction;				
	    }

        /// <summary>
        /// 22 single bytes with no padding: six validation levels, then sixteen damage thresholds.
        /// cDamagedLevel1 sits at offset 6 and cDamagedLevel16 at offset 21.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
	    public struct WFSCIMVALIDATIONLEVEL
	    {
		    public Byte cValidationLevelCashIn;			/* CashIn validation level    */
		    public Byte cValidationLevelCashInEnd;		/* CashInEnd validation level    */
		    public Byte cValidationLevelReplenish;		/* Replenishment validation level     */
		    public Byte cValidationLevelDispense;         /* Dispense check  Reserved(The same as the cValidationLevelNoteCount)    */
		    public Byte cValidationLevelCount;			/* Count check  Reserved(The same as the cValidationLevelNoteCount)    */
		    public Byte cValidationLevelNoteCount;		/* NoteCount check validation level    */
            public Byte cDamagedLevel1;                 /* Damaged detect above or equal to this level  */
		    public Byte cDamagedLevel2;
		    public Byte cDamagedLevel3;
		    public Byte cDamagedLevel4;
		    public Byte cDamagedLevel5;
		    public Byte cDamagedLevel6;
		    public Byte cDamagedLevel7;
		    public Byte cDamagedLevel8;
		    public Byte cDamagedLevel9;
		    public Byte cDamagedLevel10;
            public Byte cDamagedLevel11;
            public Byte cDamagedLevel12;
		    public Byte cDamagedLevel13;
		    public Byte cDamagedLevel14;
		    public Byte cDamagedLevel15;
		    public Byte cDamagedLevel16;
	    }
        #endregion

        #endregion

    }
}
