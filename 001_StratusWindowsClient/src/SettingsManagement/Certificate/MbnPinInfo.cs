/*
 * Interop definitions for smart-card key properties: a PIN-info struct, PIN state and type codes,
 * a UI-policy struct, and the property-name strings that go with them.
 */
using System.Runtime.InteropServices;

namespace Stratus.WindowsClient.SettingsManagement.Certificate
{
    public static class CngInterop
    {
        /// <summary>
        /// Sequential layout keeps the three uint fields in their declared order, 12 bytes in all,
        /// as unmanaged code reads them.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public readonly struct MbnPinInfo
        {
            public readonly uint pinState;
            public readonly uint pinType;
            /// <summary>
            /// This field is uint, making it 4 bytes. Changing its type would shift the size of
            /// the structure.
            /// </summary>
            public readonly uint attemptsRemaining;
        };

        /// <summary>
        /// The explicit values mirror native codes, so members must not be renumbered.
        /// </summary>
        public enum MbnPinState
        {
            MBN_PIN_STATE_NONE = 0,
            MBN_PIN_STATE_ENTER = 1,
            MBN_PIN_STATE_UNBLOCK = 2
        }

        public enum MbnPinType
        {
            MBN_PIN_TYPE_NONE = 0,
            MBN_PIN_TYPE_CUSTOM = 1,
            MBN_PIN_TYPE_PIN1 = 2,
            MBN_PIN_TYPE_PIN2 = 3,
            MBN_PIN_TYPE_DEVICE_SIM_PIN = 4,
            MBN_PIN_TYPE_DEVICE_FIRST_SIM_PIN = 5,
            MBN_PIN_TYPE_NETWORK_PIN = 6,
            MBN_PIN_TYPE_NETWORK_SUBSET_PIN = 7,
            MBN_PIN_TYPE_SVC_PROVIDER_PIN = 8,
            MBN_PIN_TYPE_CORPORATE_PIN = 9,
            MBN_PIN_TYPE_SUBSIDY_LOCK = 10
        }

        /// <summary>
        /// The Unicode CharSet marshals each string field as a pointer to a UTF-16 string. The two
        /// uint fields come first, and the field order must stay as declared.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct UiPolicy
        {
            public uint DwVersion;
            public uint DwFlags;
            public string PszCreationTitle;
            public string PszFriendlyName;
            public string PszDescription;
        }

        /// <summary>
        /// These are used as string keys, so the exact text, including the space in "UI Policy",
        /// matters.
        /// </summary>
        public const string KeyPropUiPolicy = "UI Policy";
        public const string KeyPropSmartCardPin = "SmartCardPin";
        public const string KeyPropPinInfo = "SmartCardPinInfo";
    }
}
