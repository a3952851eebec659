/*
 * Loads per-application settings from the values of one service registry key and answers the
 * polling loop's lookups from them. REG_LoadConfig sorts value names by first character: '@'
 * values with a PLx field go to Controll_APPPolicy and Controll_APPs, '!' values to Turbo_APPs and
 * '_' names to ExcludeAPP, all upper-cased. QueryAPPPLx and QueryTurbo read these tables and, on a
 * hit, write the matched value to another key before returning. REG_LoadConfig must run before any
 * lookup.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace ZendaZa
{
    class REGConfig
    {

        public struct SELNOTRA_Policy
        {
            public byte AC_AFFINITY { get; set; }
            public byte DC_AFFINITY { get; set; }
            public byte AC_ECOQOS { get; set; }
            public byte DC_ECOQOS { get; set; }
            public byte AC_PLX { get; set; }
            public byte DC_PLX { get; set; }

            public ulong toDWORD { get; set; }
        }
        public static Dictionary<string, ulong> Controll_APPs = new Dictionary<string, ulong>();
        public static Dictionary<string, SELNOTRA_Policy> Controll_APPPolicy = new Dictionary<string, SELNOTRA_Policy>();
        public static Dictionary<string, ulong> Turbo_APPs = new Dictionary<string, ulong>();
        public static List<String> ExcludeAPP = new List<string>();

        /// <summary>
        /// Nibble layout, low to high: bits 0-3 AC_AFFINITY, 4-7 DC_AFFINITY, 8-11 AC_ECOQOS, 12-15
        /// DC_ECOQOS, 16-19 AC_PLX, 20-23 DC_PLX; higher bits remain only in toDWORD.
        /// </summary>
        static byte AC_AFFINITY_Mask = 0x0F;
        static byte DC_AFFINITY_Mask = 0xF0;
        static uint AC_ECOQOS_Mask = 0xF00;
        static uint DC_ECOQOS_Mask = 0xF000;
        static ulong AC_PLx_Mask = 0xF0000;
        static ulong DC_PLx_Mask = 0xF00000;

        static String reg_Root = @"SYSTEM\CurrentControlSet\Services\EvritraProcessManagement\Performance";
        static String reg_Policy = @"SYSTEM\CurrentControlSet\Services\EvritraProcessManagement\PowerSlider";

        static String reg_PowerSetting = @"SYSTEM\CurrentControlSet\Control\Power\PowerSettings\e73a048d-bf27-4f12-9731-8b2076e8891f\6475d9c7-367e-4832-bce2-4c28b9d7e126";

        static String reg_PowerSetting_Full = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Power\PowerSettings\e73a048d-bf27-4f12-9731-8b2076e8891f\6475d9c7-367e-4832-bce2-4c28b9d7e126";
        static String reg_Policy_Full = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\EvritraProcessManagement\Performance\PowerSlider";

        /// <summary>
        /// Example: 0x210000 gives AC_PLX = (0x210000 &amp; 0xF0000) &gt;&gt; 16 = 1 and DC_PLX =
        /// (0x210000 &amp; 0xF00000) &gt;&gt; 20 = 2, every other field 0.
        /// </summary>
        private static SELNOTRA_Policy DWORDtoSELNOTRA(ulong _value)
        {
            SELNOTRA_Policy retSELNOTRA = new SELNOTRA_Policy();
            try
            {
                retSELNOTRA.AC_AFFINITY = (byte)(_value & AC_AFFINITY_Mask);
                retSELNOTRA.DC_AFFINITY = (byte)((_value & DC_AFFINITY_Mask) >> 4);
                retSELNOTRA.AC_ECOQOS = (byte)((_value & AC_ECOQOS_Mask) >> 8);
                retSELNOTRA.DC_ECOQOS = (byte)((_value & DC_ECOQOS_Mask) >> 12);
                retSELNOTRA.AC_PLX = (byte)((_value & AC_PLx_Mask) >> 16);
                retSELNOTRA.DC_PLX = (byte)((_value & DC_PLx_Mask) >> 20);
                retSELNOTRA.toDWORD = _value;
            }
            catch
            {
                return retSELNOTRA;
            }
            return retSELNOTRA;
        }

        /// <summary>
        /// The tables are only added to, so a second call would throw from Add on an existing key
        /// and stop loading at that value.
        /// </summary>
        public static void REG_LoadConfig()
        {
            RegistryKey power;
            RegistryKey hklm = null;

            // Null when the key does not exist yet; SetValue below creates it.
            power = Registry.LocalMachine.OpenSubKey(reg_PowerSetting, true);
            try
            {
                // Registry.SetValue creates the key if needed; if this write fails, such as
                // without rights, the catch returns before any table is filled.
                Registry.SetValue(reg_PowerSetting_Full,  "Attributes", 2, RegistryValueKind.DWord);

                // A missing key leaves hklm null, GetValueNames then throws and the catch returns
                // with empty tables.
                hklm = Registry.LocalMachine.OpenSubKey(reg_Root, false);

                foreach (var name in hklm.GetValueNames())
                {//变量配置
                    // IndexOf(c) == 0 tests the first character; "@FOO.EXE" becomes key "FOO.EXE",
                    // matching the loop's ProcessName + ".EXE". A value Convert.ToUInt64 cannot
                    // read ends the scan, keeping entries read so far.
                    if (name.IndexOf('@') == 0)
                    {
                        String APPName = name.Substring(1).ToUpper();
                        ulong APPValue = Convert.ToUInt64(hklm.GetValue(name));

                        SELNOTRA_Policy SELNOTRA = DWORDtoSELNOTRA(APPValue);
                        // 0x0000FF has AC_PLX and DC_PLX both 0, so it is dropped and QueryAPPPLx
                        // returns 0 for that application.
                        if (SELNOTRA.AC_PLX != 0 || SELNOTRA.DC_PLX != 0)
                        {
                            Controll_APPPolicy.Add(APPName, SELNOTRA);
                            Controll_APPs.Add(APPName, APPValue);
                        }
                    }
                    if (name.IndexOf('!') == 0)
                    {
                        String APPName = name.Substring(1).ToUpper();
                        ulong APPValue = Convert.ToUInt64(hklm.GetValue(name));
                        Turbo_APPs.Add(APPName, APPValue);
                    }
                    //排除白名单
                    if (name.IndexOf('_') == 0)
                    {
                        String APPName = name.Substring(1).ToUpper();

                        ExcludeAPP.Add(APPName);
                    }
                }
                hklm.Close();
            }
            catch
            {
                hklm?.Close();
                power?.Close();
                return;
            }
            power?.Close();
        }

        /// <summary>
        /// DC_PLX wins when non-zero, else AC_PLX: 0x210000 returns 2, 0x010000 returns 1, an
        /// unknown name returns 0 and writes nothing. On a hit the raw value is first written to
        /// Power_Prefer.
        /// </summary>
        public static int QueryAPPPLx(String name)
        {
            int ret = 0;
            try
            {
                if (Controll_APPPolicy.ContainsKey(name.ToUpper()))
                {
                    var APPV = Controll_APPPolicy[name.ToUpper()];
                    UpdatePLx(APPV);
                    if (APPV.DC_PLX != 0)
                    {
                        ret = APPV.DC_PLX;
                    }
                    else
                    {
                        ret = APPV.AC_PLX;
                    }

                }
            }

            catch
            {
                return ret;
            }

            return ret;
        }
        /// <summary>
        /// Returns the stored '!' value or 0 and, on a hit, writes it to Policy_EPPTurbo; a stored
        /// 0 is written yet not treated as turbo by the caller.
        /// </summary>
        public static UInt64 QueryTurbo(String name)
        {
            UInt64 ret = 0;
            try
            {
                if (Turbo_APPs.ContainsKey(name.ToUpper()))
                {
                    ret = Turbo_APPs[name.ToUpper()];
                    UpdateEPP(ret);
                }
            }

            catch
            {
                return ret;
            }

            return ret;
        }

        /// <summary>
        /// Writes through the full key path, which Registry.SetValue creates when missing; errors
        /// are ignored so the lookup still returns its level.
        /// </summary>
        private static void UpdatePLx(SELNOTRA_Policy _SELNOTRA_Policy)
        {
            RegistryKey power;

            power = Registry.LocalMachine.OpenSubKey(reg_Policy, true);
            try
            {
                Registry.SetValue(reg_Policy_Full, "Power_Prefer", _SELNOTRA_Policy.toDWORD, RegistryValueKind.DWord);

            }
            catch
            {
                
            }
            power?.Close();
        }
        private static void UpdateEPP(ulong EPPUnion)
        {
            RegistryKey power;

            power = Registry.LocalMachine.OpenSubKey(reg_Policy, true);
            try
            {
                Registry.SetValue(reg_Policy_Full, "Policy_EPPTurbo", EPPUnion, RegistryValueKind.DWord);

            }
            catch
            {
                
            }
            power?.Close();
        }

        /// <summary>
        /// Returns 0 when the value is absent; the cast unboxes, so the value must be a REG_DWORD
        /// or an InvalidCastException reaches the caller.
        /// </summary>
        public static int QueryLog()
        {
            int ret = 0;
            RegistryKey hklm = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\EvritraProcessManagement\Performance\PowerSlider");
            object APPValue = hklm.GetValue("Policy_DynamicPLxLog");
            if (APPValue != null)
            {
                ret = (int)APPValue;
            }
            hklm.Close();
            return ret;
        }
    }
}
