/*
 * Turns one decoded parameter from a device reply into indented text lines for a maintenance
 * listing. ExtractParameterDataG960 receives the command code, the parameter (its name plus
 * elements looked up by numeric ID) and the raw reply bytes. It first writes the parameter name,
 * then switches on that name to choose which element IDs to read and how to format each one. For
 * several names it also switches on the command code, because the same parameter carries different
 * fields under different commands. It reads the repeated blocks through the shared
 * DecodeDamageLevelsG960, DecodeAcceptableDenominations, DecodeSensorData, DecodeMotorData,
 * DecodeSolenoidData and Utilities structure readers.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace BelvaNia
{
    public partial class Maintenance : IMaintenance
    {
        /// <summary>
        /// G960用パラメータ情報抽出処理
        /// </summary>
        private List<String> ExtractParameterDataG960(string strCommand,
                                                    DLib.DCommand dCmd,
                                                    DLib.DParameter par,
                                                    byte[] data,
                                                    ref string strError)
        {
            // Param holds the output lines in display order. The first entry is the bare parameter
            // name. Each later entry starts with one tab for a field or heading, or two tabs for
            // an item nested under the heading before it, so a caller can show the nesting from
            // the tab count alone.
            List<String> Param = new List<string>();
            // cPos stays None unless one of the L-prefixed cases below maps the parameter name to
            // a cash unit. Only those cases read it.
            CashUnitPosition cPos = CashUnitPosition.None;
            // Although it is named enUS, this holds the invariant culture. Only the I2 case uses
            // it, so that ParseExact reads the digit strings the same way whatever the machine's
            // regional settings are.
            System.Globalization.CultureInfo enUS = System.Globalization.CultureInfo.InvariantCulture;

            // strError is cleared on every call so that a caller never sees an error code left
            // from an earlier parameter. Only the F0 and FX cases can fill it again, and only when
            // their end code is "E".
            strError = string.Empty;

            //パラメータ名
            Param.Add(par.Name);
            string strParName = par.Name;

            // The parameter name decides which element IDs are read and how each is formatted. A
            // name that matches no case takes no branch, so the returned list holds only the name.
            // Every ID a case reads goes through the indexer with no presence check, so each of
            // those elements is expected to exist.
            switch (strParName)
            {
                // A0 has no fixed field layout here. Each element value is printed unchanged on
                // its own line, in the order par.Elements.Values yields them.
                case "A0":
                    foreach (DLib.Element e in par.Elements.Values)
                    {
                        Param.Add(string.Format("\t{0}", e.Value));
                    }

                    break;
                // Convert.ToBoolean turns a numeric element into true for any nonzero value and
                // false for zero. The Roll3Setting value goes through Convert.ToInt32 before the
                // enum cast, so the element may hold any convertible numeric type. A number with
                // no named enum member is printed as the number itself.
                case "A1"://Rejection condition 1
                    Param.Add(string.Format("\tMax Unrecognized:\t{0}", par.Elements[0x01].Value));
                    Param.Add(string.Format("\tMax Denominations:\t{0}", par.Elements[0x02].Value));
                    Param.Add(string.Format("\tForbid Retry:\t{0}", Convert.ToBoolean(par.Elements[0x03].Value)));
                    Param.Add(string.Format("\tNo Shutter Mode:\t{0}", Convert.ToBoolean(par.Elements[0x04].Value)));
                    Param.Add(string.Format("\t3rd Roll Setting:\t{0}", (BelvaNia.ModelEnums.G960DL.Roll3Setting)Convert.ToInt32(par.Elements[0x05].Value)));
                    Param.Add(string.Format("\tSafe Thickness:\t{0}", par.Elements[0x06].Value));

                    break;
                // The A2 fields are spread over non-consecutive IDs (0x02, 0x04, 0x05, 0x07 to
                // 0x09), so IDs that are not listed are never printed.
                case "A2"://Counting setting 1
                    Param.Add(string.Format("\tValidation Mode:\t{0}", (ValidationMode)Convert.ToInt32(par.Elements[0x02].Value)));
                    Param.Add(string.Format("\tSpeed Mode:\t{0}", (BelvaNia.ModelEnums.G960DL.CountSpeedMode)Convert.ToInt32(par.Elements[0x04].Value)));
                    // The X2 format prints at least two uppercase hex digits after the literal
                    // "0x". For example, 10 prints as "0x0A" and 255 as "0xFF".
                    Param.Add(string.Format("\tValidation Level:\t0x{0:X2}", Convert.ToInt32(par.Elements[0x05].Value)));
                    Param.Add(string.Format("\tReport Setting:\t0x{0:X2}", par.Elements[0x07].Value));
                    Param.Add(string.Format("\tTransport completed report mode:\t0x{0:X2}", par.Elements[0x08].Value));
                    Param.Add(string.Format("\tMechanism control mode:\t0x{0:X2}", par.Elements[0x09].Value));

                    // There are eight dispense groups, spaced ten IDs apart. Group i keeps its
                    // note count at 25 + i*10 and eight candidates at 26 + i*10 through 33 + i*10,
                    // so the tenth ID of each group is not read. For i = 1 that is notes at 35 and
                    // candidates at 36 to 43. The last group, i = 7, uses 95 and 96 to 103, which
                    // is why the damage-level block read afterwards by DecodeDamageLevelsG960
                    // starts at 104.
                    for (int i = 0; i < 8; i++)
                    {
                        // The group number is printed from one (i + 1), while the ID arithmetic
                        // uses the zero-based i.
                        Param.Add(string.Format("\tDispense {0}", i + 1));
                        Param.Add(string.Format("\t\tNotes:\t{0}", par.Elements[(uint)(25 + i * 10)].Value));
                        for (int j = 0; j < 8; j++)
                        {
                            Param.Add(string.Format("\t\tDispensing candidate {0}:\t{1}", j + 1, par.Elements[(uint)(26 + i * 10 + j)].Value));
                        }
                    }

                    //拒否データ有無
                    DecodeDamageLevelsG960(par, 104, ref Param);

                    break;
                // A4 reads its shared fields from the same IDs as A2 (0x02, 0x04, 0x05, 0x07). It
                // then reads its own count, check and location fields, and hands
                // DecodeDamageLevelsG960 a block that starts at ID 31 instead of 104.
                case "A4"://Counting setting 2
                    Param.Add(string.Format("\tValidation Mode:\t{0}", (ValidationMode)Convert.ToInt32(par.Elements[0x02].Value)));
                    Param.Add(string.Format("\tSpeed Mode:\t{0}", (BelvaNia.ModelEnums.G960DL.CountSpeedMode)Convert.ToInt32(par.Elements[0x04].Value)));
                    Param.Add(string.Format("\tValidation Level:\t0x{0:X2}", Convert.ToInt32(par.Elements[0x05].Value)));
                    Param.Add(string.Format("\tReport Setting:\t0x{0:X2}", par.Elements[0x07].Value));
                    // Count Mode and Various Check are cast straight to byte. Unlike the
                    // Convert.ToInt32 reads, a direct cast takes the stored object as it is, so it
                    // depends on the element already holding a value of the matching type.
                    Param.Add(string.Format("\tCount Mode:\t0x{0:X2}", (byte)par.Elements[0x08].Value));
                    Param.Add(string.Format("\tVarious Check:\t0x{0:X2}", (byte)par.Elements[0x0B].Value));
                    // Both location fields cast the stored object directly to the enum. This works
                    // when the boxed value's type matches the enum's underlying type. The
                    // Convert.ToInt32 form used elsewhere accepts any convertible number.
                    Param.Add(string.Format("\tFeeding Location:\t{0}", (ModelEnums.G960DL.FeedingPosition)par.Elements[0x0C].Value));
                    Param.Add(string.Format("\tStoring Location:\t{0}", (ModelEnums.G960DL.StoringPosition)par.Elements[0x0D].Value));
                    Param.Add(string.Format("\tNumber of Notes:\t{0}", Convert.ToInt32(par.Elements[0x11].Value)));
                    Param.Add(string.Format("\tWithdraw Count:\t{0}", Convert.ToInt32(par.Elements[0x2F].Value)));
                    // Withdraw Source is shown through the same FeedingPosition enum as Feeding
                    // Location, so both lines share one set of names.
                    Param.Add(string.Format("\tWithdraw Source:\t{0}", (ModelEnums.G960DL.FeedingPosition)par.Elements[0x30].Value));

                    //拒否データ有無
                    DecodeDamageLevelsG960(par, 31, ref Param);
                    break;
                // A5 prints two fields that every command shares, then switches on the command
                // code. A command not listed below adds nothing more. Every command, listed or
                // not, then ends with the damage-level block that starts at ID 48.
                case "A5"://Damaged note setting
                    Param.Add(string.Format("\tValidation Mode:\t{0}", (ValidationMode)Convert.ToInt32(par.Elements[0x02].Value)));
                    Param.Add(string.Format("\tReport Setting:\t0x{0:X2}", par.Elements[0x08].Value));

                    // Several branches read the same IDs (0x0E, 0x21, 0x22) but cast them to
                    // different enum types. The command code therefore decides how one stored
                    // number is named.
                    switch (strCommand)
                    {
                        case "BK":
                            // BK reads its mode at 0x04 by a direct cast to RollbackMode. Its
                            // validation level comes from 0x22, the same ID the other commands
                            // use.
                            Param.Add(string.Format("\tBK Mode:\t{0}", (BelvaNia.ModelEnums.G960DL.RollbackMode)par.Elements[0x04].Value));
                            Param.Add(string.Format("\tValidation Level:\t0x{0:X2}", Convert.ToInt32(par.Elements[0x22].Value)));
                            break;

                        case "IV":
                        case "DD":

                            // IV and DD share this branch, so they print identical fields.
                            // Acceptable Denominations at 0x4F is both printed and passed on as
                            // the entry count to DecodeAcceptableDenominations, which reads the
                            // entries starting at ID 0x50.
                            Param.Add(string.Format("\tAccept Function:\t{0}", (BelvaNia.ModelEnums.G960DL.AcceptFunctionIV)Convert.ToInt32(par.Elements[0x0E].Value)));
                            Param.Add(string.Format("\tMax Unrecognized:\t{0}", Convert.ToInt32(par.Elements[0x0F].Value)));
                            Param.Add(string.Format("\tMax Accepted:\t{0}", Convert.ToInt32(par.Elements[0x10].Value)));
                            Param.Add(string.Format("\tHand Detection Timer:\t{0}", par.Elements[0x19].Value));
                            // Shutter Close is shown as a boolean, so any nonzero stored value
                            // prints True.
                            Param.Add(string.Format("\tShutter Close:\t{0}", Convert.ToBoolean(par.Elements[0x1A].Value)));
                            Param.Add(string.Format("\tShutter Close Timer:\t{0}", par.Elements[0x1B].Value));
                            Param.Add(string.Format("\tInsertion Limit Timer:\t{0}", par.Elements[0x1C].Value));
                            Param.Add(string.Format("\tSpeed Mode:\t{0}", (BelvaNia.ModelEnums.G960DL.CountSpeedMode)Convert.ToInt32(par.Elements[0x21].Value)));
                            Param.Add(string.Format("\tValidation Level:\t0x{0:X2}", Convert.ToInt32(par.Elements[0x22].Value)));
                            Param.Add(string.Format("\tAcceptable Denominations:\t{0}", par.Elements[0x4F].Value));
                            //事前検知通貨単位有無を設定
                            DecodeAcceptableDenominations(par, 0x50, Convert.ToUInt32(par.Elements[0x4F].Value), ref Param, false);
                            break;

                        case "S3":

                            // S3 prints the same timer and shutter fields as IV and DD, but names
                            // 0x0E through its own AcceptFunctionS3 enum. It leaves out the
                            // unrecognized and accepted limits and the denomination list.
                            Param.Add(string.Format("\tAccept Function:\t{0}", (BelvaNia.ModelEnums.G960DL.AcceptFunctionS3)Convert.ToInt32(par.Elements[0x0E].Value)));
                            Param.Add(string.Format("\tHand Detection Timer:\t{0}", par.Elements[0x19].Value));
                            Param.Add(string.Format("\tShutter Close:\t{0}", Convert.ToBoolean(par.Elements[0x1A].Value)));
                            Param.Add(string.Format("\tShutter Close Timer:\t{0}", par.Elements[0x1B].Value));
                            Param.Add(string.Format("\tInsertion Limit Timer:\t{0}", par.Elements[0x1C].Value));
                            Param.Add(string.Format("\tSpeed Mode:\t{0}", (BelvaNia.ModelEnums.G960DL.CountSpeedMode)Convert.ToInt32(par.Elements[0x21].Value)));
                            Param.Add(string.Format("\tValidation Level:\t0x{0:X2}", Convert.ToInt32(par.Elements[0x22].Value)));

                            break;

                        case "JR":

                            // JR prints only the speed mode and validation level, and then falls
                            // through to the shared damage-level block.
                            Param.Add(string.Format("\tSpeed Mode:\t{0}", (ModelEnums.G960DL.CountSpeedMode)Convert.ToInt32(par.Elements[0x21].Value)));
                            Param.Add(string.Format("\tValidation Level:\t0x{0:X2}", Convert.ToInt32(par.Elements[0x22].Value)));

                            break;

                        case "MR":
                        case "MJ":

                            // MR and MJ share this branch. The mask and check values go through
                            // Convert.ToByte, so a stored value above 255 throws OverflowException
                            // instead of being cut down to a byte.
                            Param.Add(string.Format("\tPath Check Mode:\t{0}", (BelvaNia.ModelEnums.G960DL.PathCheckMode)Convert.ToInt32(par.Elements[0x0B].Value)));
                            Param.Add(string.Format("\tMechanical Error Mask:\t0x{0:X2}", Convert.ToByte(par.Elements[0x0C].Value)));
                            Param.Add(string.Format("\tModule Set Check:\t0x{0:X2}", Convert.ToByte(par.Elements[0x0D].Value)));
                            Param.Add(string.Format("\tSpeed Mode:\t{0}", (BelvaNia.ModelEnums.G960DL.CountSpeedMode)Convert.ToInt32(par.Elements[0x21].Value)));
                            Param.Add(string.Format("\tValidation Level:\t0x{0:X2}", Convert.ToInt32(par.Elements[0x22].Value)));
                            Param.Add(string.Format("\tMechanism Control Mode:\t0x{0:X2}", Convert.ToInt32(par.Elements[0x2A].Value)));

                            break;

                        case "PC":

                            // PC reads 0x06 as PathCheckMode and 0x0B as PathCheckOperation, both
                            // by direct cast. MR and MJ, by contrast, read 0x0B through
                            // Convert.ToInt32 as PathCheckMode.
                            Param.Add(string.Format("\tPC Mode:\t{0}", (BelvaNia.ModelEnums.G960DL.PathCheckMode)par.Elements[0x06].Value));
                            Param.Add(string.Format("\tValidation Level:\t0x{0:X2}", Convert.ToInt32(par.Elements[0x22].Value)));
                            Param.Add(string.Format("\tPC Operation Mode:\t{0}", (BelvaNia.ModelEnums.G960DL.PathCheckOperation)par.Elements[0x0B].Value));
                            Param.Add(string.Format("\tSpeed Mode:\t{0}", (BelvaNia.ModelEnums.G960DL.CountSpeedMode)Convert.ToInt32(par.Elements[0x21].Value)));
                            Param.Add(string.Format("\tValidation Level:\t0x{0:X2}", Convert.ToInt32(par.Elements[0x22].Value)));
                            break;
                    }

                    //拒否データ有無
                    DecodeDamageLevelsG960(par, 48, ref Param);

                    break;
                // A6 pairs an update flag with a count for each unit. The flags sit at 0x01 to
                // 0x04, 0x09, 0x0D to 0x0F and 0x13, and each count sits 0x14 higher. For example,
                // CassetteA has its flag at 0x09 and its count at 0x1D, and CashBox has 0x13 and
                // 0x27.
                case "A6":
                    Param.Add(string.Format("\tUpdate Cassette1:\t{0}", Convert.ToBoolean(par.Elements[0x01].Value)));
                    Param.Add(string.Format("\tUpdate Cassette2:\t{0}", Convert.ToBoolean(par.Elements[0x02].Value)));
                    Param.Add(string.Format("\tUpdate Cassette3:\t{0}", Convert.ToBoolean(par.Elements[0x03].Value)));
                    Param.Add(string.Format("\tUpdate Cassette4:\t{0}", Convert.ToBoolean(par.Elements[0x04].Value)));
                    Param.Add(string.Format("\tUpdate CassetteA:\t{0}", Convert.ToBoolean(par.Elements[0x09].Value)));
                    Param.Add(string.Format("\tUpdate RejectA:\t{0}", Convert.ToBoolean(par.Elements[0x0D].Value)));
                    Param.Add(string.Format("\tUpdate RejectB:\t{0}", Convert.ToBoolean(par.Elements[0x0E].Value)));
                    Param.Add(string.Format("\tUpdate RejectC:\t{0}", Convert.ToBoolean(par.Elements[0x0F].Value)));
                    Param.Add(string.Format("\tUpdate CashBox:\t{0}", Convert.ToBoolean(par.Elements[0x13].Value)));
                    Param.Add(string.Format("\tCount for Cassette1:\t{0}", par.Elements[0x15].Value));
                    Param.Add(string.Format("\tCount for Cassette2:\t{0}", par.Elements[0x16].Value));
                    Param.Add(string.Format("\tCount for Cassette3:\t{0}", par.Elements[0x17].Value));
                    Param.Add(string.Format("\tCount for Cassette4:\t{0}", par.Elements[0x18].Value));
                    Param.Add(string.Format("\tCount for CassetteA:\t{0}", par.Elements[0x1D].Value));
                    Param.Add(string.Format("\tCount for RejectA:\t{0}", par.Elements[0x21].Value));
                    Param.Add(string.Format("\tCount for RejectB:\t{0}", par.Elements[0x22].Value));
                    Param.Add(string.Format("\tCount for RejectC:\t{0}", par.Elements[0x23].Value));
                    Param.Add(string.Format("\tCount for CashBox:\t{0}", par.Elements[0x27].Value));
                    break;
                case "AB":
                    // The registered count goes through Convert.ToInt32, while the register mode
                    // is printed as stored.
                    Param.Add(string.Format("\tNumber of registered note serial number:\t{0}", Convert.ToInt32(par.Elements[0x01].Value)));
                    Param.Add(string.Format("\tRegister mode:\t{0}", par.Elements[0x02].Value));

                    break;
                case "AC":
                    // AC reads its second field from 0x21, not from the ID right after 0x01.
                    Param.Add(string.Format("\tNote serial number check mode:\t{0}", Convert.ToInt32(par.Elements[0x01].Value)));
                    Param.Add(string.Format("\tValidation result note category change mode:\t{0}", par.Elements[0x21].Value));

                    break;
                // AD reports where each note category is sent. It switches on the command code
                // because each command names the same IDs through its own enum types: 0x01
                // genuine, 0x02 and 0x03 unrecognized, 0x04 damaged, 0x15 graffiti where present,
                // 0x19 counterfeit and 0x1D not clearly. A command not listed adds nothing after
                // the name.
                case "AD":
                    switch (strCommand)
                    {
                        case "RJ":
                            // RJ uses RJ-specific enums for the first four destinations but the
                            // shared XX enums for counterfeit and not-clearly notes.
                            Param.Add(string.Format("\tGenuine Destination:\t{0}", (ModelEnums.G960DL.GenuineDestinationRJ)par.Elements[0x01].Value));
                            Param.Add(string.Format("\tUnrecognized Destination 1:\t{0}", (ModelEnums.G960DL.UnrecognizedDestinationRJ)par.Elements[0x02].Value));
                            Param.Add(string.Format("\tUnrecognized Destination 2:\t{0}", (ModelEnums.G960DL.UnrecognizedDestinationRJ)par.Elements[0x03].Value));
                            Param.Add(string.Format("\tDamaged Destination:\t{0}", (ModelEnums.G960DL.DamageDestinationRJ)par.Elements[0x04].Value));

                            // The loop runs i from 1 to 9 and reads IDs 0x09 through 0x11 (0x08 +
                            // i); for example, i = 9 reads 0x11. The number printed after "Genuine
                            // Destination" is i itself. Each value is named through
                            // FeedingPosition.
                            for (int i = 1; i < 10; i++)
                            {
                                Param.Add(string.Format("\tGenuine Destination {0}:\t{1}", i, (ModelEnums.G960DL.FeedingPosition)par.Elements[(uint)(0x08 + i)].Value));
                            }

                            Param.Add(string.Format("\tCounterfeit Destination:\t{0}", (ModelEnums.G960DL.CounterfeitDestinationXX)par.Elements[0x19].Value));
                            Param.Add(string.Format("\tNot Clearly Destination:\t{0}", (ModelEnums.G960DL.NotClearDestinationXX)par.Elements[0x1D].Value));

                            break;

                        case "S3":

                            // S3 has the same ID layout as RJ, but every destination, counterfeit
                            // and not-clearly included, goes through an S3-specific enum.
                            Param.Add(string.Format("\tGenuine Destination:\t{0}", (ModelEnums.G960DL.GenuineDestinationS3)par.Elements[0x01].Value));
                            Param.Add(string.Format("\tUnrecognized Destination 1:\t{0}", (ModelEnums.G960DL.UnrecognizedDestinationS3)par.Elements[0x02].Value));
                            Param.Add(string.Format("\tUnrecognized Destination 2:\t{0}", (ModelEnums.G960DL.UnrecognizedDestinationS3)par.Elements[0x03].Value));
                            Param.Add(string.Format("\tDamaged Destination:\t{0}", (ModelEnums.G960DL.DamageDestinationS3)par.Elements[0x04].Value));

                            for (int i = 1; i < 10; i++)
                            {
                                Param.Add(string.Format("\tGenuine Destination {0}:\t{1}", i, (ModelEnums.G960DL.FeedingPosition)par.Elements[(uint)(0x08 + i)].Value));
                            }

                            Param.Add(string.Format("\tCounterfeit Destination:\t{0}", (ModelEnums.G960DL.CounterfeitDestinationS3)par.Elements[0x19].Value));
                            Param.Add(string.Format("\tNot Clearly Destination:\t{0}", (ModelEnums.G960DL.NotClearDestinationS3)par.Elements[0x1D].Value));

                            break;

                        case "IV":

                            // IV leaves out the 0x01 genuine field and adds Grafiti Destination at
                            // 0x15. DD below has the same shape with its own enums, including its
                            // own counterfeit enum.
                            Param.Add(string.Format("\tUnrecognized Destination 1:\t{0}", (ModelEnums.G960DL.UnrecognizedDestinationIV)par.Elements[0x02].Value));
                            Param.Add(string.Format("\tUnrecognized Destination 2:\t{0}", (ModelEnums.G960DL.UnrecognizedDestinationIV)par.Elements[0x03].Value));
                            Param.Add(string.Format("\tDamaged Destination:\t{0}", (ModelEnums.G960DL.DamageDestinationIV)par.Elements[0x04].Value));

                            for (int i = 1; i < 10; i++)
                            {
                                Param.Add(string.Format("\tGenuine Destination {0}:\t{1}", i, (ModelEnums.G960DL.FeedingPosition)par.Elements[(uint)(0x08 + i)].Value));
                            }

                            Param.Add(string.Format("\tGrafiti Destination:\t{0}", (ModelEnums.G960DL.GrafitiDestinationIV)par.Elements[0x15].Value));
                            Param.Add(string.Format("\tCounterfeit Destination:\t{0}", (ModelEnums.G960DL.CounterfeitDestinationXX)par.Elements[0x19].Value));
                            Param.Add(string.Format("\tNot Clearly Destination:\t{0}", (ModelEnums.G960DL.NotClearDestinationIV)par.Elements[0x1D].Value));

                            break;

                        case "DD":

                            Param.Add(string.Format("\tUnrecognized Destination 1:\t{0}", (ModelEnums.G960DL.UnrecognizedDestinationDD)par.Elements[0x02].Value));
                            Param.Add(string.Format("\tUnrecognized Destination 2:\t{0}", (ModelEnums.G960DL.UnrecognizedDestinationDD)par.Elements[0x03].Value));
                            Param.Add(string.Format("\tDamaged Destination:\t{0}", (ModelEnums.G960DL.DamageDestinationDD)par.Elements[0x04].Value));

                            for (int i = 1; i < 10; i++)
                            {
                                Param.Add(string.Format("\tGenuine Destination {0}:\t{1}", i, (ModelEnums.G960DL.FeedingPosition)par.Elements[(uint)(0x08 + i)].Value));
                            }

                            Param.Add(string.Format("\tGrafiti Destination:\t{0}", (ModelEnums.G960DL.GrafitiDestinationDD)par.Elements[0x15].Value));
                            Param.Add(string.Format("\tCounterfeit Destination:\t{0}", (ModelEnums.G960DL.CounterfeitDestinationDD)par.Elements[0x19].Value));
                            Param.Add(string.Format("\tNot Clearly Destination:\t{0}", (ModelEnums.G960DL.NotClearDestinationDD)par.Elements[0x1D].Value));

                            break;

                        case "DP":

                            // DP has the RJ shape without the 0x01 field. It names the damaged
                            // destination through its own enum and uses the shared XX enums for
                            // the rest.
                            Param.Add(string.Format("\tUnrecognized Destination 1:\t{0}", (ModelEnums.G960DL.UnrecognizedDestinationXX)par.Elements[0x02].Value));
                            Param.Add(string.Format("\tUnrecognized Destination 2:\t{0}", (ModelEnums.G960DL.UnrecognizedDestinationXX)par.Elements[0x03].Value));
                            Param.Add(string.Format("\tDamaged Destination:\t{0}", (ModelEnums.G960DL.DamageDestinationDP)par.Elements[0x04].Value));

                            for (int i = 1; i < 10; i++)
                            {
                                Param.Add(string.Format("\tGenuine Destination {0}:\t{1}", i, (ModelEnums.G960DL.FeedingPosition)par.Elements[(uint)(0x08 + i)].Value));
                            }

                            Param.Add(string.Format("\tCounterfeit Destination:\t{0}", (ModelEnums.G960DL.CounterfeitDestinationXX)par.Elements[0x19].Value));
                            Param.Add(string.Format("\tNot Clearly Destination:\t{0}", (ModelEnums.G960DL.NotClearDestinationXX)par.Elements[0x1D].Value));

                            break;

                        case "JR":

                            // JR uses the decimal IDs 25 and 29, which are the same elements as
                            // 0x19 and 0x1D in the other branches. It prints only these two
                            // destinations.
                            Param.Add(string.Format("\tCounterfeit Destination:\t{0}", (ModelEnums.G960DL.CounterfeitDestinationXX)par.Elements[25].Value));
                            Param.Add(string.Format("\tNot Clearly Destination:\t{0}", (ModelEnums.G960DL.NotClearDestinationXX)par.Elements[29].Value));

                            break;

                        case "PC":

                            // PC prints the unrecognized, counterfeit and not-clearly destinations
                            // only, all through the shared XX enums. It has no genuine, damaged or
                            // per-position lines.
                            Param.Add(string.Format("\tUnrecognized Destination 1:\t{0}", (ModelEnums.G960DL.UnrecognizedDestinationXX)par.Elements[0x02].Value));
                            Param.Add(string.Format("\tUnrecognized Destination 2:\t{0}", (ModelEnums.G960DL.UnrecognizedDestinationXX)par.Elements[0x03].Value));
                            Param.Add(string.Format("\tCounterfeit Destination:\t{0}", (ModelEnums.G960DL.CounterfeitDestinationXX)par.Elements[0x19].Value));
                            Param.Add(string.Format("\tNot Clearly Destination:\t{0}", (ModelEnums.G960DL.NotClearDestinationXX)par.Elements[0x1D].Value));

                            break;

                        case "WC":
                        case "WP":

                            // WC and WP share a branch. They use the MJ enums for the genuine and
                            // damaged destinations and the WC enum for the unrecognized ones.
                            Param.Add(string.Format("\tGenuine Destination:\t{0}", (ModelEnums.G960DL.GenuineDestinationMJ)par.Elements[0x01].Value));
                            Param.Add(string.Format("\tUnrecognized Destination 1:\t{0}", (ModelEnums.G960DL.UnrecognizedDestinationWC)par.Elements[0x02].Value));
                            Param.Add(string.Format("\tUnrecognized Destination 2:\t{0}", (ModelEnums.G960DL.UnrecognizedDestinationWC)par.Elements[0x03].Value));
                            Param.Add(string.Format("\tDamaged Destination:\t{0}", (ModelEnums.G960DL.DamageDestinationMJ)par.Elements[0x04].Value));

                            for (int i = 1; i < 10; i++)
                            {
                                Param.Add(string.Format("\tGenuine Destination {0}:\t{1}", i, (ModelEnums.G960DL.FeedingPosition)par.Elements[(uint)(0x08 + i)].Value));
                            }

                            Param.Add(string.Format("\tCounterfeit Destination:\t{0}", (ModelEnums.G960DL.CounterfeitDestinationXX)par.Elements[0x19].Value));
                            Param.Add(string.Format("\tNot Clearly Destination:\t{0}", (ModelEnums.G960DL.NotClearDestinationXX)par.Elements[0x1D].Value));

                            break;

                        case "MJ":

                            // MJ differs from WC and WP only in naming the unrecognized
                            // destinations through the shared XX enum.
                            Param.Add(string.Format("\tGenuine Destination:\t{0}", (ModelEnums.G960DL.GenuineDestinationMJ)par.Elements[0x01].Value));
                            Param.Add(string.Format("\tUnrecognized Destination 1:\t{0}", (ModelEnums.G960DL.UnrecognizedDestinationXX)par.Elements[0x02].Value));
                            Param.Add(string.Format("\tUnrecognized Destination 2:\t{0}", (ModelEnums.G960DL.UnrecognizedDestinationXX)par.Elements[0x03].Value));
                            Param.Add(string.Format("\tDamaged Destination:\t{0}", (ModelEnums.G960DL.DamageDestinationMJ)par.Elements[0x04].Value));

                            for (int i = 1; i < 10; i++)
                            {
                                Param.Add(string.Format("\tGenuine Destination {0}:\t{1}", i, (ModelEnums.G960DL.FeedingPosition)par.Elements[(uint)(0x08 + i)].Value));
                            }

                            Param.Add(string.Format("\tCounterfeit Destination:\t{0}", (ModelEnums.G960DL.CounterfeitDestinationXX)par.Elements[0x19].Value));
                            Param.Add(string.Format("\tNot Clearly Destination:\t{0}", (ModelEnums.G960DL.NotClearDestinationXX)par.Elements[0x1D].Value));

                            break;
                    }

                    break;
                // B0 prints the denomination count at 0x03 and then chooses where to read the
                // entries from. If the count fits in the elements after the first three, the
                // entries are read as elements starting at 0x04. Otherwise they are read straight
                // from the raw data array. For example, a count of 5 with 10 elements gives 5 <=
                // 7, so the elements are used; a count of 20 with 10 elements takes the raw path.
                case "B0":
                    Param.Add(string.Format("\tDenominations:\t{0}", par.Elements[0x03].Value));
                    // C# promotes this uint-to-int comparison to long. So when Elements.Count is
                    // below 3 the right side is a negative number rather than a wrapped-around
                    // large one, and the raw path is taken.
                    if (Convert.ToUInt32(par.Elements[0x03].Value) <= par.Elements.Count - 3)
                    {
                        DecodeAcceptableDenominations(par, 0x04, Convert.ToUInt32(par.Elements[0x03].Value), ref Param, false);
                    }
                    else
                    {
                        // The raw path reads count uint values from data, starting at byte offset
                        // 3. It prints each one through Utilities.ReverseNumber as eight hex
                        // digits behind "0x", on a double-tab line under the Denominations line.
                        uint[] denominations = Utilities.BytesToStructureArray<uint>(data, 3, Convert.ToInt32(par.Elements[0x03].Value));
                        for (int i = 0; i < denominations.Length; i++)
                        {
                            Param.Add(string.Format("\t\t0x{0:X8}", Utilities.ReverseNumber(denominations[i])));
                        }
                    }
                    break;

                // B1 first prints its target category, note category and counting setting. Its
                // denomination read follows B0's two-way rule shifted by four: the count is at
                // 0x07, element entries start at 0x08, the guard subtracts 7, and the raw path
                // starts at byte 7 of data.
                case "B1":
                    Param.Add(string.Format("\tTarget Category:\t{0}", (ModelEnums.G960DL.FeedingPosition)par.Elements[0x01].Value));
                    Param.Add(string.Format("\tNote Category:\t{0}", par.Elements[0x02].Value));
                    Param.Add(string.Format("\tCounting Setting:\t{0}", par.Elements[0x03].Value));
                    Param.Add(string.Format("\tDenominations:\t{0}", par.Elements[0x07].Value));
                    if (Convert.ToUInt32(par.Elements[0x07].Value) <= par.Elements.Count - 7)
                    {
                        DecodeAcceptableDenominations(par, 0x08, Convert.ToUInt32(par.Elements[0x07].Value), ref Param, false);
                    }
                    else
                    {
                        uint[] denominations = Utilities.BytesToStructureArray<uint>(data, 7, Convert.ToInt32(par.Elements[0x07].Value));
                        for (int i = 0; i < denominations.Length; i++)
                        {
                            Param.Add(string.Format("\t\t0x{0:X8}", Utilities.ReverseNumber(denominations[i])));
                        }
                    }
                    break;

                case "F0"://Receive error status setting
                    // The end code and send factor are printed as stored, and the end code also
                    // decides below whether an error code is built.
                    Param.Add(string.Format("\tEnd Code:\t{0}", par.Elements[0x01].Value));
                    Param.Add(string.Format("\tSend Factor:\t{0}", par.Elements[0x02].Value));

                    // When the end code is "E", the error code is rebuilt from the byte array at
                    // 0x04. Its first two bytes are decoded as ASCII text, and bytes 2 and 3 are
                    // appended as two uppercase hex digits each; for example, bytes 41 42 0C 03
                    // give "AB0C03". This needs at least four bytes. For any other end code
                    // strError stays empty and the Error Code line prints blank.
                    if (par.Elements[0x01].Value.ToString().Equals("E"))
                    {
                        //エラーコードの変換を実施
                        strError = string.Format("{0}{1:X2}{2:X2}",
                            System.Text.Encoding.ASCII.GetString((byte[])par.Elements[0x04].Value).Substring(0, 2),
                            ((byte[])par.Elements[0x04].Value)[2],
                            ((byte[])par.Elements[0x04].Value)[3]);
                    }

                    // The same strError value is both printed here and returned to the caller
                    // through the ref parameter.
                    Param.Add(string.Format("\tError Code:\t{0}", strError));
                    // Byte-array fields are printed with BitConverter.ToString, with its dashes
                    // swapped for spaces, so { 0x01, 0xAB } shows as "01 AB". Each of these
                    // elements must hold a byte[] for the cast to succeed.
                    Param.Add(string.Format("\tError Address:\t{0}", BitConverter.ToString((byte[])par.Elements[0x05].Value).Replace("-", " ")));
                    Param.Add(string.Format("\tError Category:\t{0}", par.Elements[0x06].Value));
                    Param.Add(string.Format("\tNear End:\t{0}", BitConverter.ToString((byte[])par.Elements[0x08].Value).Replace("-", " ")));
                    Param.Add(string.Format("\tMedia Remaining:\t{0}", BitConverter.ToString((byte[])par.Elements[0x09].Value).Replace("-", " ")));
                    Param.Add(string.Format("\tModule Status:\t{0}", BitConverter.ToString((byte[])par.Elements[0x0A].Value).Replace("-", " ")));
                    Param.Add(string.Format("\tEnd Status:\t{0}", BitConverter.ToString((byte[])par.Elements[0x0B].Value).Replace("-", " ")));
                    Param.Add(string.Format("\tFirmware Info:\t{0}", BitConverter.ToString((byte[])par.Elements[0x0C].Value).Replace("-", " ")));
                    Param.Add(string.Format("\tVarious Status:\t{0}", BitConverter.ToString((byte[])par.Elements[0x0D].Value).Replace("-", " ")));
                    Param.Add(string.Format("\tCassette Reject Type:\t{0}", BitConverter.ToString((byte[])par.Elements[0x0E].Value).Replace("-", " ")));
                    Param.Add(string.Format("\tCassette Denomination Switch:\t{0}", BitConverter.ToString((byte[])par.Elements[0x0F].Value).Replace("-", " ")));
                    Param.Add(string.Format("\tCassette Error Status:\t{0}", BitConverter.ToString((byte[])par.Elements[0x10].Value).Replace("-", " ")));
                    Param.Add(string.Format("\tMaintenance:\t{0}", BitConverter.ToString((byte[])par.Elements[0x11].Value).Replace("-", " ")));
                    Param.Add(string.Format("\tI/O:\t{0}", BitConverter.ToString((byte[])par.Elements[0x12].Value).Replace("-", " ")));

                    break;
                // FX prints only the first three F0 fields. It builds strError by the same rule,
                // so a caller gets the same error code from either parameter.
                case "FX"://Receive error status setting
                    Param.Add(string.Format("\tEnd Code:\t{0}", par.Elements[0x01].Value));
                    Param.Add(string.Format("\tSend Factor:\t{0}", par.Elements[0x02].Value));

                    // Elements[1] is the same element as 0x01 in the F0 case.
                    if (par.Elements[1].Value.ToString().Equals("E"))
                    {
                        //エラーコードの変換を実施
                        strError = string.Format("{0}{1:X2}{2:X2}",
                            System.Text.Encoding.ASCII.GetString((byte[])par.Elements[0x04].Value).Substring(0, 2),
                            ((byte[])par.Elements[0x04].Value)[2],
                            ((byte[])par.Elements[0x04].Value)[3]);
                    }

                    Param.Add(string.Format("\tError Code:\t{0}", strError));
                    Param.Add(string.Format("\tError Address:\t{0}", BitConverter.ToString((byte[])par.Elements[0x05].Value).Replace("-", " ")));
                    Param.Add(string.Format("\tError Category:\t{0}", par.Elements[0x06].Value));

                    break;

                case "FT":

                    // FT lays the whole parameter's bytes from par.ToBytes() over the
                    // Models.G960.FT structure from offset 0. Field positions therefore come from
                    // that structure's layout, not from element IDs.
                    Models.G960.FT ft = Utilities.BytesToStructure<Models.G960.FT>(par.ToBytes(), 0);

                    // The location, category and orientation fields are cast to enums, so a value
                    // with no named member prints as its number.
                    Param.Add(string.Format("\tFeeding Location:\t{0}", (Models.G960.NoteLocation)ft.FeedingLocation));
                    Param.Add(string.Format("\tDestination:\t{0}", (Models.G960.NoteLocation)ft.Destination));
                    Param.Add(string.Format("\tNote Category:\t{0}", (Models.G960.ProcessedNoteCategory)ft.NoteCategory));
                    Param.Add(string.Format("\tNote Direction:\t{0}", (NoteDirection)ft.Orientation));
                    // BitConverter.ToUInt32 reads the four denomination-code bytes in the
                    // machine's byte order. The value then passes through Utilities.ReverseNumber
                    // and is printed as eight hex digits.
                    Param.Add(string.Format("\tNote ID:\t0x{0:X8}", Utilities.ReverseNumber(BitConverter.ToUInt32(ft.DenominationCode, 0))));
                    // Any NUL bytes in the fixed-length serial field are replaced with spaces, so
                    // the printed text has no NUL characters.
                    Param.Add(string.Format("\tSerial Number:\t{0}", System.Text.Encoding.ASCII.GetString(ft.SerialNumber).Replace('\0', ' ')));

                    break;

                case "G0":

                    // G0 lays the whole parameter over the G0 structure. It prints the counters in
                    // seven headed groups: feed, store, category, unrecognized reasons, estimated
                    // overlap, reject and signature data. Each counter passes through
                    // Utilities.ReverseNumber, and the headings take one tab while their values
                    // take two.
                    Models.G960.G0 g0 = Utilities.BytesToStructure<Models.G960.G0>(par.ToBytes(), 0);

                    Param.Add("\tFeed Count");
                    Param.Add(string.Format("\t\tCash Pocket:\t{0}", Utilities.ReverseNumber(g0.FeedCountCashPocket)));
                    Param.Add(string.Format("\t\tCassette 1:\t{0}", Utilities.ReverseNumber(g0.FeedCountCassette1)));
                    Param.Add(string.Format("\t\tCassette 2:\t{0}", Utilities.ReverseNumber(g0.FeedCountCassette2)));
                    Param.Add(string.Format("\t\tCassette 3:\t{0}", Utilities.ReverseNumber(g0.FeedCountCassette3)));
                    Param.Add(string.Format("\t\tCassette 4:\t{0}", Utilities.ReverseNumber(g0.FeedCountCassette4)));
                    Param.Add(string.Format("\t\tCassette 5:\t{0}", Utilities.ReverseNumber(g0.FeedCountCassette5)));
                    Param.Add(string.Format("\t\tCassette 6:\t{0}", Utilities.ReverseNumber(g0.FeedCountCassette6)));
                    Param.Add(string.Format("\t\tCassette 7:\t{0}", Utilities.ReverseNumber(g0.FeedCountCassette7)));
                    Param.Add(string.Format("\t\tCassette 8:\t{0}", Utilities.ReverseNumber(g0.FeedCountCassette8)));
                    Param.Add(string.Format("\t\tCassette A:\t{0}", Utilities.ReverseNumber(g0.FeedCountCassetteA)));

                    Param.Add("\tStore Count");
                    Param.Add(string.Format("\t\tCash Pocket:\t{0}", Utilities.ReverseNumber(g0.StoreCountCashPocket)));
                    Param.Add(string.Format("\t\tEscrow 1:\t{0}", Utilities.ReverseNumber(g0.StoreCountEscrow1)));
                    Param.Add(string.Format("\t\tEscrow 2:\t{0}", Utilities.ReverseNumber(g0.StoreCountEscrow2)));
                    Param.Add(string.Format("\t\tCassette 1:\t{0}", Utilities.ReverseNumber(g0.StoreCountCassette1)));
                    Param.Add(string.Format("\t\tCassette 2:\t{0}", Utilities.ReverseNumber(g0.StoreCountCassette2)));
                    Param.Add(string.Format("\t\tCassette 3:\t{0}", Utilities.ReverseNumber(g0.StoreCountCassette3)));
                    Param.Add(string.Format("\t\tCassette 4:\t{0}", Utilities.ReverseNumber(g0.StoreCountCassette4)));
                    Param.Add(string.Format("\t\tCassette 5:\t{0}", Utilities.ReverseNumber(g0.StoreCountCassette5)));
                    Param.Add(string.Format("\t\tCassette 6:\t{0}", Utilities.ReverseNumber(g0.StoreCountCassette6)));
                    Param.Add(string.Format("\t\tCassette 7:\t{0}", Utilities.ReverseNumber(g0.StoreCountCassette7)));
                    Param.Add(string.Format("\t\tCassette 8:\t{0}", Utilities.ReverseNumber(g0.StoreCountCassette8)));
                    Param.Add(string.Format("\t\tCassette A:\t{0}", Utilities.ReverseNumber(g0.StoreCountCassetteA)));
                    Param.Add(string.Format("\t\tReject A:\t{0}", Utilities.ReverseNumber(g0.StoreCountRejectA)));
                    Param.Add(string.Format("\t\tReject B:\t{0}", Utilities.ReverseNumber(g0.StoreCountRejectB)));
                    Param.Add(string.Format("\t\tReject C:\t{0}", Utilities.ReverseNumber(g0.StoreCountRejectC)));
                    Param.Add(string.Format("\t\tCash Box:\t{0}", Utilities.ReverseNumber(g0.StoreCountCashBox)));

                    Param.Add("\tCategory Count");
                    Param.Add(string.Format("\t\tGenuine:\t{0}", Utilities.ReverseNumber(g0.CategoryCountGenuine)));
                    Param.Add(string.Format("\t\tDamaged:\t{0}", Utilities.ReverseNumber(g0.CategoryCountDamaged)));
                    Param.Add(string.Format("\t\tUnrecognized:\t{0}", Utilities.ReverseNumber(g0.CategoryCountNotRecognized)));
                    Param.Add(string.Format("\t\tNot-clearly:\t{0}", Utilities.ReverseNumber(g0.CategoryCountNotClearly)));
                    Param.Add(string.Format("\t\tCounterfeit:\t{0}", Utilities.ReverseNumber(g0.CategoryCountSuspectCounterfeit)));
                    Param.Add(string.Format("\t\tTest:\t{0}", Utilities.ReverseNumber(g0.CategoryCountTestNotes)));

                    Param.Add("\tUnrecognized Reasons");
                    Param.Add(string.Format("\t\tDouble:\t{0}", Utilities.ReverseNumber(g0.ReasonCountDoubleNote)));
                    Param.Add(string.Format("\t\tLong:\t{0}", Utilities.ReverseNumber(g0.ReasonCountLongNote)));
                    Param.Add(string.Format("\t\tSkewed:\t{0}", Utilities.ReverseNumber(g0.ReasonCountSkewedNote)));
                    Param.Add(string.Format("\t\tClose:\t{0}", Utilities.ReverseNumber(g0.ReasonCountTooCloseNote)));
                    Param.Add(string.Format("\t\tOther:\t{0}", Utilities.ReverseNumber(g0.ReasonCountOthers)));

                    // The overlap group adds Reservoir between Cash Pocket and the escrows, a
                    // position that the feed and store groups do not have.
                    Param.Add("\tEstimated Overlap");
                    Param.Add(string.Format("\t\tCash Pocket:\t{0}", Utilities.ReverseNumber(g0.EstUnrecOverlapCashPocket)));
                    Param.Add(string.Format("\t\tReservoir:\t{0}", Utilities.ReverseNumber(g0.EstUnrecOverlapReservoir)));
                    Param.Add(string.Format("\t\tEscrow 1:\t{0}", Utilities.ReverseNumber(g0.EstUnrecOverlapEscrow1)));
                    Param.Add(string.Format("\t\tEscrow 2:\t{0}", Utilities.ReverseNumber(g0.EstUnrecOverlapEscrow2)));
                    Param.Add(string.Format("\t\tCassette 1:\t{0}", Utilities.ReverseNumber(g0.EstUnrecOverlapCassette1)));
                    Param.Add(string.Format("\t\tCassette 2:\t{0}", Utilities.ReverseNumber(g0.EstUnrecOverlapCassette2)));
                    Param.Add(string.Format("\t\tCassette 3:\t{0}", Utilities.ReverseNumber(g0.EstUnrecOverlapCassette3)));
                    Param.Add(string.Format("\t\tCassette 4:\t{0}", Utilities.ReverseNumber(g0.EstUnrecOverlapCassette4)));
                    Param.Add(string.Format("\t\tCassette 5:\t{0}", Utilities.ReverseNumber(g0.EstUnrecOverlapCassette5)));
                    Param.Add(string.Format("\t\tCassette 6:\t{0}", Utilities.ReverseNumber(g0.EstUnrecOverlapCassette6)));
                    Param.Add(string.Format("\t\tCassette 7:\t{0}", Utilities.ReverseNumber(g0.EstUnrecOverlapCassette7)));
                    Param.Add(string.Format("\t\tCassette 8:\t{0}", Utilities.ReverseNumber(g0.EstUnrecOverlapCassette8)));
                    Param.Add(string.Format("\t\tCassette A:\t{0}", Utilities.ReverseNumber(g0.EstUnrecOverlapCassetteA)));

                    Param.Add("\tReject Count");
                    Param.Add(string.Format("\t\tCassette 1:\t{0}", Utilities.ReverseNumber(g0.RejectCountCassette1)));
                    Param.Add(string.Format("\t\tCassette 2:\t{0}", Utilities.ReverseNumber(g0.RejectCountCassette2)));
                    Param.Add(string.Format("\t\tCassette 3:\t{0}", Utilities.ReverseNumber(g0.RejectCountCassette3)));
                    Param.Add(string.Format("\t\tCassette 4:\t{0}", Utilities.ReverseNumber(g0.RejectCountCassette4)));
                    Param.Add(string.Format("\t\tCassette 5:\t{0}", Utilities.ReverseNumber(g0.RejectCountCassette5)));
                    Param.Add(string.Format("\t\tCassette 6:\t{0}", Utilities.ReverseNumber(g0.RejectCountCassette6)));
                    Param.Add(string.Format("\t\tCassette 7:\t{0}", Utilities.ReverseNumber(g0.RejectCountCassette7)));
                    Param.Add(string.Format("\t\tCassette 8:\t{0}", Utilities.ReverseNumber(g0.RejectCountCassette8)));
                    Param.Add(string.Format("\t\tCassette A:\t{0}", Utilities.ReverseNumber(g0.RejectCountCassetteA)));

                    Param.Add("\tSignature Data");
                    Param.Add(string.Format("\t\tGenuine:\t{0}", Utilities.ReverseNumber(g0.NoteSignDataCountGenuine)));
                    Param.Add(string.Format("\t\tNot-clearly:\t{0}", Utilities.ReverseNumber(g0.NoteSignDataCountNotClearly)));
                    Param.Add(string.Format("\t\tCounterfeit:\t{0}", Utilities.ReverseNumber(g0.NoteSignDataCountSuspectCounterfeit)));

                    break;

                // All these names share one layout, held as a single byte array in element 0x00.
                // The fixed GX structure at offset 0 supplies the unrecognized and test-note
                // counters. If its DenomCount is above zero, every byte after the first 12 is read
                // as a 16-bit count.
                case "G1":
                case "G2":
                case "G3":
                case "G4":
                case "G9":
                case "GA":
                case "GB":
                case "GC":
                case "GH":
                case "GJ":
                case "GK":
                case "GL":

                    Models.G960.GX gx = Utilities.BytesToStructure<Models.G960.GX>((byte[])par.Elements[0x00].Value, 0);

                    Param.Add(string.Format("\tNot Recognized:\t{0}", Utilities.ReverseNumber(gx.UnrecognizedNotes)));
                    Param.Add(string.Format("\tTest Notes:\t{0}", Utilities.ReverseNumber(gx.TestNotes)));

                    if (gx.DenomCount > 0)
                    {
                        // The number of counts printed comes from the remaining byte length, not
                        // from DenomCount. A 20-byte element leaves 8 bytes and gives 4 counts,
                        // and an odd trailing byte is dropped by the division by 2. Each count
                        // passes through ReverseNumber before printing.
                        byte[] data12 = new byte[((byte[])par.Elements[0x00].Value).Length - 12];
                        Array.Copy((byte[])par.Elements[0x00].Value, 12, data12, 0, data12.Length);

                        ushort[] cnts = Utilities.BytesToStructureArray<ushort>(data12, 0, data12.Length / 2);

                        Param.Add("\tDenomination counts");

                        for (int i = 0; i < cnts.Length; i++)
                        {
                            Param.Add(string.Format("\t\t{0}", Utilities.ReverseNumber(cnts[i])));
                        }
                    }

                    break;
                // GO, GP and GQ use the same GX layout and the same rule for the bytes after
                // offset 12. They print only the denomination counts, not the unrecognized and
                // test-note lines.
                case "GO":
                case "GP":
                case "GQ":
                    Models.G960.GX gxd = Utilities.BytesToStructure<Models.G960.GX>((byte[])par.Elements[0x00].Value, 0);

                    if(gxd.DenomCount > 0)
                    {
                        byte[] data12 = new byte[((byte[])par.Elements[0x00].Value).Length - 12];
                        Array.Copy((byte[])par.Elements[0x00].Value, 12, data12, 0, data12.Length);

                        ushort[] cnts = Utilities.BytesToStructureArray<ushort>(data12, 0, data12.Length / 2);

                        Param.Add("\tDenomination counts");

                        for(int i = 0; i < cnts.Length; i++)
                        {
                            Param.Add(string.Format("\t\t{0}", Utilities.ReverseNumber(cnts[i])));
                        }
                    }

                    break;
                // ParseExact with the invariant culture needs exactly eight digits for year, month
                // and day, and six for hour, minute and second. The output strings use ToString
                // without a provider, so "/" and ":" become the current culture's separators. Any
                // parse failure is swallowed: if the date fails, neither line is added; if only
                // the time fails, the date line stays.
                case "I2":  //version data acquisition
                    try
                    {
                        Param.Add(string.Format("\tDate:\t{0}", DateTime.ParseExact(par.Elements[1].Value.ToString(),"yyyyMMdd", enUS).ToString("yyyy/MM/dd")));
                        Param.Add(string.Format("\tTime:\t{0}", DateTime.ParseExact(par.Elements[2].Value.ToString(),"HHmmss", enUS).ToString("HH:mm:ss")));
                    }
                    catch { }

                    break;   
                case "I3":  //Version

                    // Element 64 holds the number of supported denominations, which
                    // DecodeAcceptableDenominations reads from element 65 onward.
                    Param.Add(string.Format("\tSupported Denominations:\t{0}", par.Elements[64].Value));
                    DecodeAcceptableDenominations(par, 65, Convert.ToUInt32(par.Elements[64].Value), ref Param, false);

                    Param.Add("\tVersion Info");
                    // habanero is a new en-US culture, so the rebuilt date strings below are
                    // parsed as month/day/year.
                    System.Globalization.CultureInfo habanero = new System.Globalization.CultureInfo("en-US");

                    // Each firmware block is a pair of elements: a six-character date string,
                    // followed by the version string in the next ID. The pairs are 1/2, 7/8,
                    // 18/19, 24/25, 30/31, 34/35, 38/39 and 42/43.
                    var infos = new List<VersionInfo>();

                    //BRU Boot
                    string ver = (string)par.Elements[1].Value;
                    if (Convert.ToDouble(ver) != 0)
                    {
                        infos.Add(new VersionInfo()
                        {
                            Name = "BRU Boot",
                            Date = DateTime.Parse(string.Format("{0}/{1}/20{2}", ver.Substring(2, 2), ver.Substring(4, 2), ver.Substring(0, 2)), habanero),
                            Version = (string)par.Elements[2].Value
                        });
                    }

                    //BRU Main
                    ver = (string)par.Elements[7].Value;
                    if (Convert.ToDouble(ver) != 0)
                    {
                        infos.Add(new VersionInfo()
                        {
                            Name = "BRU Main",
                            Date = DateTime.Parse(string.Format("{0}/{1}/20{2}", ver.Substring(2, 2), ver.Substring(4, 2), ver.Substring(0, 2)), habanero),
                            Version = (string)par.Elements[8].Value
                        });
                    }

                    //BRU Sub
                    ver = (string)par.Elements[18].Value;
                    if (Convert.ToDouble(ver) != 0)
                    {
                        infos.Add(new VersionInfo()
                        {
                            Name = "BRU Sub",
                            Date = DateTime.Parse(string.Format("{0}/{1}/20{2}", ver.Substring(2, 2), ver.Substring(4, 2), ver.Substring(0, 2)), habanero),
                            Version = (string)par.Elements[19].Value
                        });
                    }

                    //BRU Res
                    ver = (string)par.Elements[24].Value;
                    if (Convert.ToDouble(ver) != 0)
                    {
                        infos.Add(new VersionInfo()
                        {
                            Name = "BRU Res",
                            Date = DateTime.Parse(string.Format("{0}/{1}/20{2}", ver.Substring(2, 2), ver.Substring(4, 2), ver.Substring(0, 2)), habanero),
                            Version = (string)par.Elements[25].Value
                        });
                    }

                    //BV Main
                    ver = (string)par.Elements[30].Value;
                    if (Convert.ToDouble(ver) != 0)
                    {
                        infos.Add(new VersionInfo()
                        {
                            Name = "BV Main",
                            Date = DateTime.Parse(string.Format("{0}/{1}/20{2}", ver.Substring(2, 2), ver.Substring(4, 2), ver.Substring(0, 2)), habanero),
                            Version = (string)par.Elements[31].Value
                        });
                    }

                    //BV Sub
                    ver = (string)par.Elements[34].Value;
                    if (Convert.ToDouble(ver) != 0)
                    {
                        infos.Add(new VersionInfo()
                        {
                            Name = "BV Sub",
                            Date = DateTime.Parse(string.Format("{0}/{1}/20{2}", ver.Substring(2, 2), ver.Substring(4, 2), ver.Substring(0, 2)), habanero),
                            Version = (string)par.Elements[35].Value
                        });
                    }

                    //BV Ext1
                    ver = (string)par.Elements[38].Value;
                    if (Convert.ToDouble(ver) != 0)
                    {
                        infos.Add(new VersionInfo()
                        {
                            Name = "BV Ext1",
                            Date = DateTime.Parse(string.Format("{0}/{1}/20{2}", ver.Substring(2, 2), ver.Substring(4, 2), ver.Substring(0, 2)), habanero),
                            Version = (string)par.Elements[39].Value
                        });
                    }

                    //BV Ext2
                    ver = (string)par.Elements[42].Value;
                    if (Convert.ToDouble(ver) != 0)
                    {
                        infos.Add(new VersionInfo()
                        {
                            Name = "BV Ext2",
                            Date = DateTime.Parse(string.Format("{0}/{1}/20{2}", ver.Substring(2, 2), ver.Substring(4, 2), ver.Substring(0, 2)), habanero),
                            Version = (string)par.Elements[43].Value
                        });
                    }

                    // Entries appear in the fixed order they were added, with skipped blocks left
                    // out. Date uses DateTime's default string for the current culture, so the
                    // line includes a time part.
                    foreach (VersionInfo vi in infos)
                    {
                        Param.Add(string.Format("\t\t{0}:\t{1} of {2}", vi.Name, vi.Version, vi.Date));
                    }

                    break;
                case "J0"://Sensor Level Reset
                    // J0 passes only the byte array at element 1 to DecodeSensorData, with null
                    // for the other arguments. Only the SensorInfos of the result are used, giving
                    // one line per entry with its part code and MaintenanceLevelValue.
                    Param.Add("\tSensor Level Information");

                    SensorInfo[] SensorInfos = DecodeSensorData(null, null, (byte[])par.Elements[1].Value, null, null).SensorInfos;
                    for (int i = 0; i < SensorInfos.Length; ++i)
                    {
                        SensorInfo si = SensorInfos[i];
                        Param.Add(string.Format("\tSensor {0}\tLevel: {1}", si.PartInfo.Code, si.MaintenanceLevelValue));
                    }

                    break;
                case "JH":
                    //MovementSetting
                    ulong[] moves = Utilities.BytesToStructureArray<ulong>(par.Elements[2].ToBytes(), 0, 64);
                    // The motor data is element 2's bytes read as exactly 64 ulong values (512
                    // bytes), and the solenoid data is element 3's bytes read as 48 uint values
                    // (192 bytes). DecodeMotorData and DecodeSolenoidData turn these into per-part
                    // records, and each record prints as one line.
                    MotorInfo[] motorinfos = DecodeMotorData(moves);
                    for (int i = 0; i < motorinfos.Length; i++)
                    {
                        MotorInfo mi = motorinfos[i];
                        Param.Add(string.Format("\tMotor {0}\tActivations: {1}\tNear life: {2}", mi.PartInfo.Code, mi.ActivationTimes, mi.NearLife));
                    }
                    uint[] sols = Utilities.BytesToStructureArray<uint>(par.Elements[3].ToBytes(), 0, 48);
                    SolenoidInfo[] solinfos = DecodeSolenoidData(sols);
                    for (int i = 0; i < solinfos.Length; i++)
                    {
                        SolenoidInfo si = solinfos[i];
                        Param.Add(string.Format("\tSolenoid {0}\tOperations: {1}\tNear life: {2}", si.PartInfo.Code, si.OperationTimes, si.NearLife));
                    }
                    break;
                case "JK":
                    // JK reads 12 JK records from the whole parameter's bytes but prints only the
                    // first nine. These map in order to Cassette1 through Cassette8 and then
                    // CassetteA, so records 9 to 11 (counted from zero) are never shown. Both
                    // counters pass through ReverseNumber.
                    BelvaNia.Models.G960.JK[] jks = Utilities.BytesToStructureArray<BelvaNia.Models.G960.JK>(par.ToBytes(), 0, 12);
                    BelvaNia.Models.G960.JK jk = jks[0];
                    Param.Add(string.Format("\tPosition:\t{0}", CashUnitPosition.Cassette1));
                    Param.Add(string.Format("\tDispensed Count:\t{0}", Utilities.ReverseNumber(jk.FedNotes)));
                    Param.Add(string.Format("\tCash In Count:\t{0}", Utilities.ReverseNumber(jk.StoredNotes)));
                    jk = jks[1];
                    Param.Add(string.Format("\tPosition:\t{0}", CashUnitPosition.Cassette2));
                    Param.Add(string.Format("\tDispensed Count:\t{0}", Utilities.ReverseNumber(jk.FedNotes)));
                    Param.Add(string.Format("\tCash In Count:\t{0}", Utilities.ReverseNumber(jk.StoredNotes)));
                    jk = jks[2];
                    Param.Add(string.Format("\tPosition:\t{0}", CashUnitPosition.Cassette3));
                    Param.Add(string.Format("\tDispensed Count:\t{0}", Utilities.ReverseNumber(jk.FedNotes)));
                    Param.Add(string.Format("\tCash In Count:\t{0}", Utilities.ReverseNumber(jk.StoredNotes)));
                    jk = jks[3];
                    Param.Add(string.Format("\tPosition:\t{0}", CashUnitPosition.Cassette4));
                    Param.Add(string.Format("\tDispensed Count:\t{0}", Utilities.ReverseNumber(jk.FedNotes)));
                    Param.Add(string.Format("\tCash In Count:\t{0}", Utilities.ReverseNumber(jk.StoredNotes)));
                    jk = jks[4];
                    Param.Add(string.Format("\tPosition:\t{0}", CashUnitPosition.Cassette5));
                    Param.Add(string.Format("\tDispensed Count:\t{0}", Utilities.ReverseNumber(jk.FedNotes)));
                    Param.Add(string.Format("\tCash In Count:\t{0}", Utilities.ReverseNumber(jk.StoredNotes)));
                    jk = jks[5];
                    Param.Add(string.Format("\tPosition:\t{0}", CashUnitPosition.Cassette6));
                    Param.Add(string.Format("\tDispensed Count:\t{0}", Utilities.ReverseNumber(jk.FedNotes)));
                    Param.Add(string.Format("\tCash In Count:\t{0}", Utilities.ReverseNumber(jk.StoredNotes)));
                    jk = jks[6];
                    Param.Add(string.Format("\tPosition:\t{0}", CashUnitPosition.Cassette7));
                    Param.Add(string.Format("\tDispensed Count:\t{0}", Utilities.ReverseNumber(jk.FedNotes)));
                    Param.Add(string.Format("\tCash In Count:\t{0}", Utilities.ReverseNumber(jk.StoredNotes)));
                    jk = jks[7];
                    Param.Add(string.Format("\tPosition:\t{0}", CashUnitPosition.Cassette8));
                    Param.Add(string.Format("\tDispensed Count:\t{0}", Utilities.ReverseNumber(jk.FedNotes)));
                    Param.Add(string.Format("\tCash In Count:\t{0}", Utilities.ReverseNumber(jk.StoredNotes)));
                    jk = jks[8];
                    Param.Add(string.Format("\tPosition:\t{0}", CashUnitPosition.CassetteA));
                    Param.Add(string.Format("\tDispensed Count:\t{0}", Utilities.ReverseNumber(jk.FedNotes)));
                    Param.Add(string.Format("\tCash In Count:\t{0}", Utilities.ReverseNumber(jk.StoredNotes)));

                    break;
                // Each name chooses the cash unit for the Position line. L5 is in the case list,
                // but no branch below matches it, so its Position line shows cPos's starting value
                // None.
                case "L6":
                case "L7":
                case "L8":
                case "L9":
                case "L5":
                case "LA":
                case "LB":
                case "LC":
                case "LD":
                case "LE":

                    if (par.Name.Equals("L6"))
                    {
                        cPos = CashUnitPosition.Cassette1;
                    }
                    else if (par.Name.Equals("L7"))
                    {
                        cPos = CashUnitPosition.Cassette2;
                    }
                    else if (par.Name.Equals("L8"))
                    {
                        cPos = CashUnitPosition.Cassette3;
                    }
                    else if (par.Name.Equals("L9"))
                    {
                        cPos = CashUnitPosition.Cassette4;
                    }
                    else if (par.Name.Equals("LA"))
                    {
                        cPos = CashUnitPosition.Cassette5;
                    }
                    else if (par.Name.Equals("LB"))
                    {
                        cPos = CashUnitPosition.Cassette6;
                    }
                    else if (par.Name.Equals("LC"))
                    {
                        cPos = CashUnitPosition.Cassette7;
                    }
                    else if (par.Name.Equals("LD"))
                    {
                        cPos = CashUnitPosition.Cassette8;
                    }
                    else if (par.Name.Equals("LE"))
                    {
                        cPos = CashUnitPosition.CassetteA;
                    }

                    // LX is laid over the whole parameter's bytes. Unlike the G0 and JK counters,
                    // its counters are printed without passing through ReverseNumber.
                    Models.G960.LX lx = Utilities.BytesToStructure<Models.G960.LX>(par.ToBytes(), 0);

                    Param.Add(string.Format("\tPosition:\t{0}", cPos));
                    Param.Add(string.Format("\tMechanical Errors:\t{0}", lx.MechanicalErrors));
                    Param.Add(string.Format("\tJam Errors:\t{0}", lx.JamErrors));
                    Param.Add(string.Format("\tStore Jam Errors:\t{0}", lx.StoreJamErrors));
                    Param.Add(string.Format("\tFeed Jam Errors:\t{0}", lx.FeedJamErrors));
                    Param.Add(string.Format("\tInvalid Feed Errors:\t{0}", lx.InvalidFeedErrors));
                    Param.Add(string.Format("\tFeed Retries:\t{0}", lx.FeedRetries));
                    Param.Add(string.Format("\tFeed Motor Step-outs:\t{0}", lx.FeedMotorStepUps));
                    Param.Add(string.Format("\tEmpty Retries:\t{0}", lx.EmptyRetries));
                    Param.Add(string.Format("\tPress Retries:\t{0}", lx.PressRetries));
                    Param.Add(string.Format("\tPick Retries:\t{0}", lx.PickRetries));
                    Param.Add(string.Format("\tComm Errors:\t{0}", lx.CommErrors));

                    break;

                // The reject and collection units use the same LX layout, but only the position
                // and the first two counters are printed.
                case "LI":
                case "LJ":
                case "LK":
                case "LO":

                    if (par.Name.Equals("LI"))
                    {
                        cPos = CashUnitPosition.RejectA;
                    }
                    else if (par.Name.Equals("LJ"))
                    {
                        cPos = CashUnitPosition.RejectB;
                    }
                    else if (par.Name.Equals("LK"))
                    {
                        cPos = CashUnitPosition.RejectC;
                    }
                    else if (par.Name.Equals("LO"))
                    {
                        cPos = CashUnitPosition.Collection;
                    }

                    Models.G960.LX lx2 = Utilities.BytesToStructure<Models.G960.LX>(par.ToBytes(), 0);

                    Param.Add(string.Format("\tPosition:\t{0}", cPos));
                    Param.Add(string.Format("\tMechanical Errors:\t{0}", lx2.MechanicalErrors));
                    Param.Add(string.Format("\tJam Errors:\t{0}", lx2.JamErrors));
                    break;
            }

            // Param holds at least the parameter name; for an unmatched name that is its only
            // entry.
            return Param;
        }
    }
}
