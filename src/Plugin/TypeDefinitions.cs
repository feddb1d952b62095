/*
 * Fixed catalog for the access-control integration: product names of supported devices, plus
 * state, event and command types, each with an ID, a localized label from StringResources, an icon
 * key and optional built-in categories. Every member is static and built once by the type
 * initializer, so no instance is needed to read them. Door event IDs take a
 * "Door.State.<group>:<value>" or "AccessControl.<kind>.<name>" shape, and command events end in
 * the same words as the lockdown and hold door states. The credential-not-found event declares
 * CardId and CodeId properties, each with an empty default.
 */
using VideoOS.Platform.AccessControl;
using VideoOS.Platform.AccessControl.Elements;
using VideoOS.Platform.AccessControl.Plugin;
using VideoOS.Platform.AccessControl.TypeCategories;
using DORTEFEN.Resources;

namespace DORTEFEN.Plugin
{
    /// <summary>
    /// Display names of supported devices. The text of each constant appears again, in the same
    /// order, in Variants below, so the 33 constants and the 33 array entries line up one to one.
    /// </summary>
    static class HIPProductName
    {
        /// <summary>
        /// Many older models come as a Helios and an EntryCom name that differ only in that word,
        /// e.g. "BRILEVIO Helios IP Force" and "BRILEVIO EntryCom IP Force".
        /// </summary>
        public const string PRODUCT_NAME_HELIOS_IP = "BRILEVIO Helios IP Vario";
        public const string PRODUCT_NAME_ENTRYCOM_IP = "BRILEVIO EntryCom IP Vario";
        public const string PRODUCT_NAME_HELIOS_FORCE = "BRILEVIO Helios IP Force";
        public const string PRODUCT_NAME_ENTRYCOM_FORCE = "BRILEVIO EntryCom IP Force";
        public const string PRODUCT_NAME_HELIOS_SAFETY = "BRILEVIO Helios IP Safety";
        public const string PRODUCT_NAME_ENTRYCOM_SAFETY = "BRILEVIO EntryCom IP Safety";
        /// <summary>
        /// Holds the same text as PRODUCT_NAME_SIP_SPEAKER further down, so an equality test cannot
        /// tell these two constants apart.
        /// </summary>
        public const string PRODUCT_NAME_SIPSPEAKER = "BRILEVIO SIP Speaker";
        /// <summary>
        /// This name is a prefix of the Lite name on the next line, so a StartsWith check for
        /// "BRILEVIO Helios IP Audio Kit" also matches the Lite model; only exact comparison
        /// separates them.
        /// </summary>
        public const string PRODUCT_NAME_HELIOS_AUDIO_KIT = "BRILEVIO Helios IP Audio Kit";
        public const string PRODUCT_NAME_HELIOS_AUDIO_KIT_LITE = "BRILEVIO Helios IP Audio Kit Lite";
        public const string PRODUCT_NAME_ENTRYCOM_AUDIO_KIT = "BRILEVIO EntryCom IP Audio Kit";
        public const string PRODUCT_NAME_ENTRYCOM_AUDIO_KIT_LITE = "BRILEVIO EntryCom IP Audio Kit Lite";
        public const string PRODUCT_NAME_HELIOS_VIDEO_KIT = "BRILEVIO Helios IP Video Kit";
        public const string PRODUCT_NAME_ENTRYCOM_VIDEO_KIT = "BRILEVIO EntryCom IP Video Kit";
        public const string PRODUCT_NAME_HELIOS_VERSO = "BRILEVIO Helios IP Verso";
        public const string PRODUCT_NAME_ENTRYCOM_VERSO = "BRILEVIO EntryCom IP Verso";
        /// <summary>
        /// The text is "BRILEVIO Access Unit", which also starts the Access Unit 2.0 and Access
        /// Unit M names, so prefix matching would treat all three as one model.
        /// </summary>
        public const string PRODUCT_NAME_HELIOS_CARDREADER = "BRILEVIO Access Unit";
        /// <summary>
        /// The only name that does not begin with "BRILEVIO", so a brand-prefix filter would leave
        /// this door station out.
        /// </summary>
        public const string PRODUCT_NAME_CONTROL4_VERSO = "Control4 DS2 Door Station";
        public const string PRODUCT_NAME_AUDIO_CONVERTER = "BRILEVIO SIP Audio Converter";
        /// <summary>
        /// From here on the names drop the Helios or EntryCom word, e.g. "BRILEVIO IP Force"
        /// alongside the older "BRILEVIO Helios IP Force" and "BRILEVIO EntryCom IP Force".
        /// </summary>
        public const string PRODUCT_NAME_FORCE = "BRILEVIO IP Force";
        public const string PRODUCT_NAME_SAFETY = "BRILEVIO IP Safety";
        /// <summary>
        /// Uni and the SIP Audio Converter above are the two names repeated in VariantsWithoutAp.
        /// </summary>
        public const string PRODUCT_NAME_UNI = "BRILEVIO IP Uni";
        /// <summary>
        /// Again a prefix of the Lite name that follows it.
        /// </summary>
        public const string PRODUCT_NAME_AUDIO_KIT = "BRILEVIO IP Audio Kit";
        public const string PRODUCT_NAME_AUDIO_KIT_LITE = "BRILEVIO IP Audio Kit Lite";
        public const string PRODUCT_NAME_VIDEO_KIT = "BRILEVIO IP Video Kit";
        /// <summary>
        /// A prefix of "BRILEVIO IP Verso 2.0", so only exact comparison keeps these two models
        /// apart.
        /// </summary>
        public const string PRODUCT_NAME_VERSO = "BRILEVIO IP Verso";
        public const string PRODUCT_NAME_VARIO = "BRILEVIO IP Vario";
        public const string PRODUCT_NAME_BASE = "BRILEVIO IP Base";
        public const string PRODUCT_NAME_SOLO = "BRILEVIO IP Solo";
        public const string PRODUCT_NAME_SIP_SPEAKER = "BRILEVIO SIP Speaker";
        public const string PRODUCT_NAME_ACCESS_UNIT_2_0 = "BRILEVIO Access Unit 2.0";
        public const string PRODUCT_NAME_ACCESS_UNIT_M = "BRILEVIO Access Unit M";
        public const string PRODUCT_NAME_STYLE = "BRILEVIO IP Style";
        public const string PRODUCT_NAME_VERSO2 = "BRILEVIO IP Verso 2.0";

        /// <summary>
        /// Matching list of every supported name. It is kept by hand alongside the constants above,
        /// so a new model must be added in both places. "BRILEVIO SIP Speaker" appears twice.
        /// </summary>
        public static string[] Variants = new string[]
        {
            "BRILEVIO Helios IP Vario",
            "BRILEVIO EntryCom IP Vario",
            "BRILEVIO Helios IP Force",
            "BRILEVIO EntryCom IP Force",
            "BRILEVIO Helios IP Safety",
            "BRILEVIO EntryCom IP Safety",
            "BRILEVIO SIP Speaker",
            "BRILEVIO Helios IP Audio Kit",
            "BRILEVIO Helios IP Audio Kit Lite",
            "BRILEVIO EntryCom IP Audio Kit",
            "BRILEVIO EntryCom IP Audio Kit Lite",
            "BRILEVIO Helios IP Video Kit",
            "BRILEVIO EntryCom IP Video Kit",
            "BRILEVIO Helios IP Verso",
            "BRILEVIO EntryCom IP Verso",
            "BRILEVIO Access Unit",
            "Control4 DS2 Door Station",
            "BRILEVIO SIP Audio Converter",
            "BRILEVIO IP Force",
            "BRILEVIO IP Safety",
            "BRILEVIO IP Uni",
            "BRILEVIO IP Audio Kit",
            "BRILEVIO IP Audio Kit Lite",
            "BRILEVIO IP Video Kit",
            "BRILEVIO IP Verso",
            "BRILEVIO IP Vario",
            "BRILEVIO IP Base",
            "BRILEVIO IP Solo",
            "BRILEVIO SIP Speaker",
            "BRILEVIO Access Unit 2.0",
            "BRILEVIO Access Unit M",
            "BRILEVIO IP Style",
            "BRILEVIO IP Verso 2.0"
        };

        /// <summary>
        /// Two names, both also present in Variants: "BRILEVIO IP Uni" and "BRILEVIO SIP Audio
        /// Converter", listed here in the reverse of their order there. Like Variants it is a
        /// public static field without readonly, so both the reference and its elements can be
        /// replaced at run time, and any lookup sees whatever is stored at that moment.
        /// </summary>
        public static string[] VariantsWithoutAp = new string[]
        {
            "BRILEVIO IP Uni",
            "BRILEVIO SIP Audio Converter",
        };
    }

    /// <summary>
    /// Definice stavu, eventu a prikazu
    /// </summary>
    class TypeDefinitions
    {
        /// <summary>
        /// Empty constructor: every member is static, so an instance holds nothing, and the arrays
        /// are created once by the type initializer rather than per instance; they are shared, so
        /// changing an element changes it for every reader.
        /// </summary>
        public TypeDefinitions()
        {
        }

        // State of server
        internal static ACStateType[] ServerStateTypes =
        {
            new ACStateType("ServerConnected",
                DORTEFEN.Resources.StringResources.State_ServerConnected,
                ACBuiltInIconKeys.ServerConnected, null, new[] {ACBuiltInStateTypeCategories.ServerStatusConnectionConnected}),
            new ACStateType("ServerConnectionFailed",
                DORTEFEN.Resources.StringResources.State_ServerNotConnected,
                ACBuiltInIconKeys.ServerDisconnected, null, new[] {ACBuiltInStateTypeCategories.ServerStatusConnectionNotConnected})
        };

        // State of door
        internal static ACStateType[] DoorStateTypes =
        {
            new ACStateType("DoorOpen",
                DORTEFEN.Resources.StringResources.State_DoorPhysicalStateOpen,
                ACBuiltInIconKeys.DoorOpen, null, new[]{ACBuiltInStateTypeCategories.DoorStateOpen}),
            new ACStateType("DoorClosed",
                DORTEFEN.Resources.StringResources.State_DoorPhysicalStateClosed,
                ACBuiltInIconKeys.DoorClosed, null, new[]{ACBuiltInStateTypeCategories.DoorStateClosed}),
            new ACStateType("DoorOk",
                DORTEFEN.Resources.StringResources.State_DoorPhysicalStateOk,
                "DoorClosedWithoutSensor", null, new string[]{ }),
            new ACStateType("DoorUnknown",
                DORTEFEN.Resources.StringResources.State_DoorPhysicalStateUnknown,
                ACBuiltInIconKeys.DoorUnknown),
            new ACStateType("DoorFault",
                DORTEFEN.Resources.StringResources.State_DoorPhysicalStateFault,
                ACBuiltInIconKeys.DoorError),
            new ACStateType("DoorForcedOpen",
                DORTEFEN.Resources.StringResources.State_DoorAlarmStateForcedOpen,
                ACBuiltInIconKeys.DoorError),
            new ACStateType("DoorOpenTooLong",
                DORTEFEN.Resources.StringResources.State_DoorAlarmStateOpenTooLong,
                ACBuiltInIconKeys.DoorError),
            new ACStateType("TamperSwitchActivated",
                DORTEFEN.Resources.StringResources.State_DoorAlarmStateTamperSwitchActivated,
                ACBuiltInIconKeys.DoorError),
            new ACStateType("DoorLockdown",
                DORTEFEN.Resources.StringResources.State_DoorLockdown,
                ACBuiltInIconKeys.DoorClosedLocked, null, new[]{ACBuiltInStateTypeCategories.DoorStateLocked}),
            new ACStateType("DoorHold",
                DORTEFEN.Resources.StringResources.State_DoorHold,
                ACBuiltInIconKeys.DoorClosedUnlocked, null, new [] { ACBuiltInStateTypeCategories.DoorStateUnlocked }),
            new ACStateType("DoorUnlock",
                DORTEFEN.Resources.StringResources.State_DoorUnlock,
                ACBuiltInIconKeys.DoorClosedUnlocked, null, new[]{ACBuiltInStateTypeCategories.DoorStateUnlocked}),
            new ACStateType("DoorBlocked",
                DORTEFEN.Resources.StringResources.State_DoorBlocked,
                ACBuiltInIconKeys.DoorClosedLocked, null, new[]{ACBuiltInStateTypeCategories.DoorStateLocked}),
        };
                 
        // Server events
        internal static ACEventType[] ServerEventTypes =
        {
            new ACEventType("SystemConnected",
                DORTEFEN.Resources.StringResources.Event_ServerConnected,
                string.Empty),
            new ACEventType("SystemDisconnected",
                DORTEFEN.Resources.StringResources.Event_ServerDisconnected,
                string.Empty)
        };

        // Door events
        internal static ACEventType[] DoorEventTypes =
        {
            new ACEventType("Door.State.DoorAlarm:TamperSwitchActivated",
                DORTEFEN.Resources.StringResources.Event_DoorAlarmStateTamperSwitchActivated,
                string.Empty),
            new ACEventType("Door.State.DoorAlarm:DoorForcedOpen",
                DORTEFEN.Resources.StringResources.Event_DoorAlarmForcedOpen,
                string.Empty),
            new ACEventType("Door.State.DoorAlarm:DoorOpenTooLong",
                DORTEFEN.Resources.StringResources.Event_DoorAlarmDoorOpenTooLong,
                string.Empty),
            new ACEventType("Door.State.DoorAlarm:Normal",
                DORTEFEN.Resources.StringResources.Event_DoorAlarmNormal,
                string.Empty),
            new ACEventType("Door.State.DoorPhysicalState:Closed",
                DORTEFEN.Resources.StringResources.Event_DoorStateClosed,
                string.Empty),
            new ACEventType("Door.State.DoorPhysicalState:Open",
                DORTEFEN.Resources.StringResources.Event_DoorStateOpen,
                string.Empty),
            new ACEventType("AccessControl.Denied.Credential",
                DORTEFEN.Resources.StringResources.Event_DoorControlAccessDeniedCredential,
                string.Empty, null, new[]{ACBuiltInEventTypeCategories.CredentialHolderAccessDenied}),
            new ACEventType("AccessControl.Denied.CredentialNotFound",
                DORTEFEN.Resources.StringResources.Event_DoorControlAccessDeniedCredentialNotFound, string.Empty,
                new[]
                {
                    new ACProperty(CredentialHolderProperty.CardId, string.Empty),
                    new ACProperty(CredentialHolderProperty.CodeId, string.Empty),
                }),
            new ACEventType("AccessControl.AccessGranted.Credential",
                DORTEFEN.Resources.StringResources.Event_DoorControlAccessGrantedCredential,
                string.Empty, null, new[]{ACBuiltInEventTypeCategories.CredentialHolderAccessGranted}),
            new ACEventType("AccessControl.Command.DoorTrigger",
                DORTEFEN.Resources.StringResources.Event_CommandDoorTrigger,
                string.Empty),
            new ACEventType("AccessControl.Command.DoorHold",
                DORTEFEN.Resources.StringResources.Event_CommandDoorHold,
                string.Empty),
            new ACEventType("AccessControl.Command.DoorLockdown",
                DORTEFEN.Resources.StringResources.Event_CommandDoorLockdown,
                string.Empty),
            new ACEventType("AccessControl.Command.DoorNormalOperation",
                DORTEFEN.Resources.StringResources.Event_CommandDoorNormalOperation,
                string.Empty)
        };


        /// <summary>
        /// Four door commands, all with the generic command icon and miscellaneousOrder 0. Only
        /// CmdDoorTrigger has categories, GrantAccess and AccessRequest, so it is the one command
        /// tied to those built-in categories; the other three pass null. Each command has a
        /// matching AccessControl.Command.* event type above, but the IDs are spelled differently,
        /// e.g. CmdDoorNormal against AccessControl.Command.DoorNormalOperation, so removing the
        /// "Cmd" prefix does not yield the event name in every case.
        /// </summary>
        internal static ACCommandType[] CommandTypes =
        {
            new ACCommandType("CmdDoorTrigger",
                DORTEFEN.Resources.StringResources.Command_Trigger, ACBuiltInIconKeys.Command, null,
                new[] { ACBuiltInCommandTypeCategories.GrantAccess, ACBuiltInCommandTypeCategories.AccessRequest }, miscellaneousOrder: 0),
            new ACCommandType("CmdDoorLockdown",
                DORTEFEN.Resources.StringResources.Command_Lockdown, ACBuiltInIconKeys.Command, null, null, miscellaneousOrder: 0),
            new ACCommandType("CmdDoorHold",
                DORTEFEN.Resources.StringResources.Command_Hold, ACBuiltInIconKeys.Command, null, null, miscellaneousOrder: 0),
            new ACCommandType("CmdDoorNormal",
                DORTEFEN.Resources.StringResources.Command_Normal, ACBuiltInIconKeys.Command, null, null, miscellaneousOrder: 0)
        };
    }
}
