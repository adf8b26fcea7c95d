/*
 * Looks up user-visible text in the embedded Strings resources by key, using the current UI
 * culture, and returns the key itself when no entry is found. Get is the single lookup path.
 * Format adds culture-aware string.Format on top of it, and each named member near the end is a
 * thin wrapper that passes its own name as the key. The label helpers turn server codes (signal
 * type keys, status codes, department keys) plus the office vertical into resource keys. When no
 * localized entry applies, they fall back to the code's own text or to the app state. No result is
 * stored in this class, so each access uses the culture in effect at that moment.
 */
using System.Globalization;
using System.Resources;
using RalvoLio.Windows.Api;
using RalvoLio.Windows.Services;

namespace RalvoLio.Windows;

/// <summary>
/// Every user-visible string, behind a .resx. A missing key falls back
/// to the key itself.
/// </summary>
internal static class Strings
{
	/// <summary>
	/// Created once, on first use of the class. The base name and this type's assembly together
	/// locate the embedded resources, and every lookup in the class goes through this one instance.
	/// </summary>
	private static readonly ResourceManager Rm = new("RalvoLio.Windows.Strings", typeof(Strings).Assembly);

	/// <summary>
	/// Returning the key on a miss means a typo or a missing .resx entry shows up on screen as the
	/// raw key (for example "Common_Pair") instead of throwing. Every key string built in this
	/// class must therefore match a resource name exactly. The lookup uses CurrentUICulture, while
	/// Format below uses CurrentCulture for numbers and dates.
	/// </summary>
	public static string Get(string key)
		=> Rm.GetString(key, CultureInfo.CurrentUICulture) ?? key;

	/// <summary>Formats the localized string with the current culture.</summary>
	public static string Format(string key, params object[] args)
		=> string.Format(CultureInfo.CurrentCulture, Get(key), args);

	/// <summary>Label for a signal type; the ready and seated labels follow
	/// the office vertical, unknown types keep their own label.</summary>
	public static string SignalTypeLabel(SignalType? type, string vertical = "")
	{
		// A null type yields the generic ready wording rather than an empty label.
		if (type is null) return Toast_ReadyFallback;
		// Only four server keys are localized, and ready and patient_seated also depend on the
		// vertical. For example, key "ready" with the default vertical "" normalizes to "other"
		// and selects "Type_Ready_other". Vertical "dental" has no dedicated case and selects
		// plain "Type_Ready".
		var key = type.Key switch
		{
			"ready" => ReadyResxKey(vertical),
			"patient_seated" => SeatedResxKey(vertical),
			"step_out" => "Type_StepOut",
			"urgent" => "Type_Urgent",
			_ => null,
		};
		// Any other key, including custom types, shows the label carried by the type itself,
		// untranslated.
		return key is null ? type.Label : Get(key);
	}

	/// <summary>
	/// Switches on the normalized vertical, so null or unrecognized values reach the "other" arm,
	/// while "dental" falls through to the default key.
	/// </summary>
	private static string ReadyResxKey(string vertical) => NormalizeVertical(vertical) switch
	{
		"medical" => "Type_Ready_medical",
		"veterinary" => "Type_Ready_veterinary",
		"eyecare" => "Type_Ready_eyecare",
		"dermatology" => "Type_Ready_dermatology",
		"therapy" => "Type_Ready_therapy",
		"other" => "Type_Ready_other",
		_ => "Type_Ready",
	};

	/// <summary>
	/// Unlike ReadyResxKey there is no "other" arm, so "dental" and any unrecognized vertical
	/// (normalized to "other") both end on the plain "Type_PatientSeated" key.
	/// </summary>
	private static string SeatedResxKey(string vertical) => NormalizeVertical(vertical) switch
	{
		"medical" => "Type_PatientSeated_medical",
		"veterinary" => "Type_PatientSeated_veterinary",
		"eyecare" => "Type_PatientSeated_eyecare",
		"dermatology" => "Type_PatientSeated_dermatology",
		"therapy" => "Type_PatientSeated_therapy",
		_ => "Type_PatientSeated",
	};

	/// <summary>
	/// Known status codes map to localized labels; any other code, including an empty string, is
	/// shown exactly as received.
	/// </summary>
	public static string StatusLabel(string status) => status switch
	{
		"waiting" => Status_Waiting,
		"acknowledged" => Status_Acknowledged,
		"done" => Status_Done,
		"canceled" => Status_Canceled,
		"expired" => Status_Expired,
		_ => status
	};

	/// <summary>Provider-family labels follow the office type.</summary>
	public static string DepartmentLabel(AppState state, string key, bool plural = false)
	{
		// Passes the office vertical straight through. A null result means no localized label
		// exists, and the name comes from the app state instead, with the same plural flag. For
		// example, key "provider" with vertical "veterinary" and plural true builds
		// "Dept_provider_veterinary", then looks up "Dept_provider_veterinary_plural". "frontdesk"
		// and "front_desk" share one key, and "tech" compares the raw vertical rather than the
		// normalized one.
		var baseKey = DeptResxKey(key, state.Office.Vertical);
		return baseKey is null
			? state.DepartmentLabel(key, plural)
			: Get(plural ? baseKey + "_plural" : baseKey);
	}

	/// <summary>The .resx key base for a department, or null when the
	/// department has no localized label.</summary>
	private static string? DeptResxKey(string key, string? vertical) => key switch
	{
		"provider" => "Dept_provider_" + NormalizeVertical(vertical),
		"tech" => vertical == "veterinary" ? "Dept_tech_vet" : "Dept_tech_eye",
		"hygienist" => "Dept_hygienist",
		"assistant" => "Dept_assistant",
		"frontdesk" or "front_desk" => "Dept_frontdesk",
		"nurse" => "Dept_nurse",
		"ma" => "Dept_ma",
		"scribe" => "Dept_scribe",
		"optician" => "Dept_optician",
		"esthetician" => "Dept_esthetician",
		"aide" => "Dept_aide",
		"clinical" => "Dept_clinical",
		_ => null,
	};

	/// <summary>Unknown verticals are treated as "other".</summary>
	private static string NormalizeVertical(string? vertical) => vertical switch
	{
		"dental" or "medical" or "veterinary" or "eyecare" or "dermatology" or "therapy" => vertical!,
		_ => "other",
	};

	/// <summary>
	/// Each property does a fresh lookup on every read, so its text follows a change of
	/// CurrentUICulture the next time it is read. Each property name is identical to its resource
	/// key.
	/// </summary>
	public static string Common_Settings => Get("Common_Settings");
	public static string Menu_WindowMode => Get("Menu_WindowMode");
	public static string Menu_KeepOnTop => Get("Menu_KeepOnTop");
	public static string Common_Pair => Get("Common_Pair");
	public static string Common_Cancel => Get("Common_Cancel");
	public static string Common_SignOut => Get("Common_SignOut");
	public static string Common_OnMyWay => Get("Common_OnMyWay");
	public static string Common_Done => Get("Common_Done");
	public static string Common_Room => Get("Common_Room");
	public static string Flexible_CurrentRoom => Get("Flexible_CurrentRoom");
	public static string Flexible_ChooseRoom => Get("Flexible_ChooseRoom");
	public static string Flexible_ChooseBeforeSending => Get("Flexible_ChooseBeforeSending");
	/// <summary>
	/// Members that take arguments fill the template's numbered placeholders through Format. If the
	/// key is missing, the returned key text has no placeholders, so the argument silently drops
	/// out of the result.
	/// </summary>
	public static string Hint_LockedByAdmin(object a0) => Format("Hint_LockedByAdmin", a0);
	public static string Flexible_LastUsed(object a0) => Format("Flexible_LastUsed", a0);
	public static string Error_CouldntReachServer => Get("Error_CouldntReachServer");
	public static string Tray_Open => Get("Tray_Open");
	public static string Update_Title => Get("Update_Title");
	public static string Update_CheckForUpdates => Get("Update_CheckForUpdates");
	public static string Update_Checking => Get("Update_Checking");
	public static string Update_UpToDate => Get("Update_UpToDate");
	public static string Update_ReadyRestart => Get("Update_ReadyRestart");
	public static string Update_Unavailable => Get("Update_Unavailable");
	public static string Update_CheckFailed => Get("Update_CheckFailed");
	public static string Tray_SetupPair => Get("Tray_SetupPair");
	public static string Tray_Unpair => Get("Tray_Unpair");
	public static string Tray_Quit => Get("Tray_Quit");
	public static string Tray_StatusNotPaired => Get("Tray_StatusNotPaired");
	public static string Tray_StatusNobodyWaiting => Get("Tray_StatusNobodyWaiting");
	public static string Tray_StatusWaitingCount(object a0) => Format("Tray_StatusWaitingCount", a0);
	public static string Unpair_ConfirmBody => Get("Unpair_ConfirmBody");
	public static string Unpair_ConfirmTitle => Get("Unpair_ConfirmTitle");
	public static string Fallback_FlexibleWorkstation => Get("Fallback_FlexibleWorkstation");
	public static string Fallback_Room => Get("Fallback_Room");
	public static string Fallback_Provider => Get("Fallback_Provider");
	public static string Chip_RoomComputer => Get("Chip_RoomComputer");
	public static string Chip_Flexible => Get("Chip_Flexible");
	public static string Setup_ThisComputer => Get("Setup_ThisComputer");
	public static string Setup_UnlinkedNotice => Get("Setup_UnlinkedNotice");
	public static string Subscription_LapsedTitle => Get("Subscription_LapsedTitle");
	public static string Subscription_LapsedBody => Get("Subscription_LapsedBody");
	public static string SignIn_ToStation(object a0) => Format("SignIn_ToStation", a0);
	public static string SignIn_ThisComputer => Get("SignIn_ThisComputer");
	public static string SignIn_ScanToSignIn => Get("SignIn_ScanToSignIn");
	public static string SignIn_FlexibleHint => Get("SignIn_FlexibleHint");
	public static string Qr_TooManyRefreshes => Get("Qr_TooManyRefreshes");
	public static string Qr_CouldntGetSignInCode => Get("Qr_CouldntGetSignInCode");
	public static string Qr_CouldntReachServerRetry => Get("Qr_CouldntReachServerRetry");
	public static string Qr_CodeRefreshesIn(object a0) => Format("Qr_CodeRefreshesIn", a0);
	public static string Queue_NoOneWaiting => Get("Queue_NoOneWaiting");
	public static string Queue_Header => Get("Queue_Header");
	public static string Queue_NoOneWaitingNice => Get("Queue_NoOneWaitingNice");
	public static string Room_SendsOnlyHint => Get("Room_SendsOnlyHint");
	public static string Room_SignInWithPhone => Get("Room_SignInWithPhone");
	public static string YourSignals_Empty => Get("YourSignals_Empty");
	public static string Compose_SendSignal => Get("Compose_SendSignal");
	public static string Who_Label => Get("Who_Label");
	public static string Who_Hint => Get("Who_Hint");
	public static string Who_AnyGroup(object a0) => Format("Who_AnyGroup", a0);
	public static string Member_Free => Get("Member_Free");
	public static string Member_InQueue(object a0) => Format("Member_InQueue", a0);
	public static string Hint_GoesToAllDept(object a0) => Format("Hint_GoesToAllDept", a0);
	public static string Hint_CombinedCall(object a0) => Format("Hint_CombinedCall", a0);
	public static string Hint_GoesToNextAvailable(object a0) => Format("Hint_GoesToNextAvailable", a0);
	public static string Hint_PickWhoGetsIt => Get("Hint_PickWhoGetsIt");
	public static string Note_Placeholder => Get("Note_Placeholder");
	public static string Note_HipaaHintLong => Get("Note_HipaaHintLong");
	public static string Signal_NDoctors(object a0) => Format("Signal_NDoctors", a0);
	public static string Signal_AnyProvider => Get("Signal_AnyProvider");
	public static string SignedIn_As(object a0) => Format("SignedIn_As", a0);
	public static string SignedIn_Plain => Get("SignedIn_Plain");
	public static string Provider_OffShiftNotice => Get("Provider_OffShiftNotice");
	public static string Status_Available => Get("Status_Available");
	public static string Status_Busy => Get("Status_Busy");
	public static string Status_Dnd => Get("Status_Dnd");
	public static string Error_PickRoomFirst => Get("Error_PickRoomFirst");
	public static string Error_DuplicateActive => Get("Error_DuplicateActive");
	public static string Error_SignInRequired => Get("Error_SignInRequired");
	public static string Error_DepartmentEmpty => Get("Error_DepartmentEmpty");
	public static string Error_TypeNotAllowed => Get("Error_TypeNotAllowed");
	public static string Error_CouldntSend(object a0) => Format("Error_CouldntSend", a0);
	public static string Error_AlreadyCleared => Get("Error_AlreadyCleared");
	public static string Error_CouldntUpdate(object a0) => Format("Error_CouldntUpdate", a0);
	public static string Pair_WindowTitle => Get("Pair_WindowTitle");
	public static string Conn_Connecting => Get("Conn_Connecting");
	public static string Conn_OfflineRetrying => Get("Conn_OfflineRetrying");
	public static string Pair_QrHint => Get("Pair_QrHint");
	public static string Pair_ServerLabel => Get("Pair_ServerLabel");
	public static string Pair_PairingCodeLabel => Get("Pair_PairingCodeLabel");
	public static string Pair_WithACode => Get("Pair_WithACode");
	public static string Pair_SetUpByQrInstead => Get("Pair_SetUpByQrInstead");
	public static string Pair_LegalNotice => Get("Pair_LegalNotice");
	public static string Legal_TermsOfService => Get("Legal_TermsOfService");
	public static string Legal_PrivacyPolicy => Get("Legal_PrivacyPolicy");
	public static string Legal_Eula => Get("Legal_Eula");
	public static string Menu_About => Get("Menu_About");
	public static string About_Version(object a0) => Format("About_Version", a0);
	public static string Label_Office => Get("Label_Office");
	public static string Label_RoomComputer => Get("Label_RoomComputer");
	public static string Label_FlexibleWorkstation => Get("Label_FlexibleWorkstation");
	public static string Label_Member => Get("Label_Member");
	public static string Pair_ThisDeviceTitle => Get("Pair_ThisDeviceTitle");
	public static string Pair_EnterCodeHint => Get("Pair_EnterCodeHint");
	public static string Pair_GettingFreshCode => Get("Pair_GettingFreshCode");
	public static string Pair_TooManyAttempts => Get("Pair_TooManyAttempts");
	public static string Pair_CouldntGetSetupCode(object a0) => Format("Pair_CouldntGetSetupCode", a0);
	public static string Pair_ComputerLimitReached => Get("Pair_ComputerLimitReached");
	public static string Pair_EnterEightCharCode => Get("Pair_EnterEightCharCode");
	public static string Pair_Pairing => Get("Pair_Pairing");
	public static string Pair_InvalidCode => Get("Pair_InvalidCode");
	public static string Pair_ExpiredCode => Get("Pair_ExpiredCode");
	public static string Pair_PairingFailed(object a0) => Format("Pair_PairingFailed", a0);
	public static string Settings_StartWithWindows => Get("Settings_StartWithWindows");
	public static string Settings_OpenAsWindow => Get("Settings_OpenAsWindow");
	public static string Settings_WindowHint => Get("Settings_WindowHint");
	/// <summary>
	/// Two-argument template: a0 fills {0} and a1 fills {1}, and a translation may place them in
	/// either order within its sentence.
	/// </summary>
	public static string Toast_ComingToRoom(object a0, object a1) => Format("Toast_ComingToRoom", a0, a1);
	public static string Toast_AllSet(object a0) => Format("Toast_AllSet", a0);
	public static string Toast_ClearedByArrival => Get("Toast_ClearedByArrival");
	public static string Toast_ClearedByTimeout => Get("Toast_ClearedByTimeout");
	public static string Toast_ClearedManually => Get("Toast_ClearedManually");
	/// <summary>
	/// This is also what SignalTypeLabel returns when it is given a null signal type.
	/// </summary>
	public static string Toast_ReadyFallback => Get("Toast_ReadyFallback");
	/// <summary>
	/// These five Status_* values are the ones StatusLabel maps to. A new status code appears
	/// localized only once it has both a resource entry and an arm there.
	/// </summary>
	public static string Status_Waiting => Get("Status_Waiting");
	public static string Status_Acknowledged => Get("Status_Acknowledged");
	public static string Status_Done => Get("Status_Done");
	public static string Status_Canceled => Get("Status_Canceled");
	public static string Status_Expired => Get("Status_Expired");
	public static string Queue_CombinedBadge(object a0) => Format("Queue_CombinedBadge", a0);
	/// <summary>
	/// These Type_* keys are the same strings SignalTypeLabel builds through ReadyResxKey and
	/// SeatedResxKey, so renaming one side without the other shows the raw key.
	/// </summary>
	public static string Type_Ready => Get("Type_Ready");
	public static string Type_PatientSeated => Get("Type_PatientSeated");
	public static string Type_StepOut => Get("Type_StepOut");
	public static string Type_Urgent => Get("Type_Urgent");
	public static string Type_Ready_medical => Get("Type_Ready_medical");
	public static string Type_Ready_veterinary => Get("Type_Ready_veterinary");
	public static string Type_Ready_eyecare => Get("Type_Ready_eyecare");
	public static string Type_Ready_dermatology => Get("Type_Ready_dermatology");
	public static string Type_Ready_therapy => Get("Type_Ready_therapy");
	/// <summary>
	/// Selected whenever SignalTypeLabel is called without a vertical, because the default ""
	/// normalizes to "other".
	/// </summary>
	public static string Type_Ready_other => Get("Type_Ready_other");
	public static string Type_PatientSeated_medical => Get("Type_PatientSeated_medical");
	public static string Type_PatientSeated_veterinary => Get("Type_PatientSeated_veterinary");
	public static string Type_PatientSeated_eyecare => Get("Type_PatientSeated_eyecare");
	public static string Type_PatientSeated_dermatology => Get("Type_PatientSeated_dermatology");
	/// <summary>
	/// There is no Type_PatientSeated_other, which matches the missing "other" arm in
	/// SeatedResxKey.
	/// </summary>
	public static string Type_PatientSeated_therapy => Get("Type_PatientSeated_therapy");
	/// <summary>
	/// The Dept_* pairs mirror DeptResxKey. DepartmentLabel appends "_plural" to the base key, so
	/// each singular key needs its plural twin in the resources, or the raw key text is shown.
	/// </summary>
	public static string Dept_provider_dental => Get("Dept_provider_dental");
	public static string Dept_provider_dental_plural => Get("Dept_provider_dental_plural");
	public static string Dept_provider_medical => Get("Dept_provider_medical");
	public static string Dept_provider_medical_plural => Get("Dept_provider_medical_plural");
	public static string Dept_provider_veterinary => Get("Dept_provider_veterinary");
	public static string Dept_provider_veterinary_plural => Get("Dept_provider_veterinary_plural");
	public static string Dept_provider_eyecare => Get("Dept_provider_eyecare");
	public static string Dept_provider_eyecare_plural => Get("Dept_provider_eyecare_plural");
	public static string Dept_provider_dermatology => Get("Dept_provider_dermatology");
	public static string Dept_provider_dermatology_plural => Get("Dept_provider_dermatology_plural");
	public static string Dept_provider_therapy => Get("Dept_provider_therapy");
	public static string Dept_provider_therapy_plural => Get("Dept_provider_therapy_plural");
	/// <summary>
	/// Reached for any provider label whose vertical is null or not one of the six known names, for
	/// example "chiropractic".
	/// </summary>
	public static string Dept_provider_other => Get("Dept_provider_other");
	public static string Dept_provider_other_plural => Get("Dept_provider_other_plural");
	public static string Dept_hygienist => Get("Dept_hygienist");
	public static string Dept_hygienist_plural => Get("Dept_hygienist_plural");
	public static string Dept_assistant => Get("Dept_assistant");
	public static string Dept_assistant_plural => Get("Dept_assistant_plural");
	public static string Dept_frontdesk => Get("Dept_frontdesk");
	public static string Dept_frontdesk_plural => Get("Dept_frontdesk_plural");
	public static string Dept_nurse => Get("Dept_nurse");
	public static string Dept_nurse_plural => Get("Dept_nurse_plural");
	public static string Dept_ma => Get("Dept_ma");
	public static string Dept_ma_plural => Get("Dept_ma_plural");
	/// <summary>
	/// Chosen only when the vertical is exactly "veterinary"; every other vertical, null included,
	/// gets Dept_tech_eye.
	/// </summary>
	public static string Dept_tech_vet => Get("Dept_tech_vet");
	public static string Dept_tech_vet_plural => Get("Dept_tech_vet_plural");
	public static string Dept_tech_eye => Get("Dept_tech_eye");
	public static string Dept_tech_eye_plural => Get("Dept_tech_eye_plural");
	public static string Dept_scribe => Get("Dept_scribe");
	public static string Dept_scribe_plural => Get("Dept_scribe_plural");
	public static string Dept_optician => Get("Dept_optician");
	public static string Dept_optician_plural => Get("Dept_optician_plural");
	public static string Dept_esthetician => Get("Dept_esthetician");
	public static string Dept_esthetician_plural => Get("Dept_esthetician_plural");
	public static string Dept_aide => Get("Dept_aide");
	public static string Dept_aide_plural => Get("Dept_aide_plural");
	public static string Dept_clinical => Get("Dept_clinical");
	public static string Dept_clinical_plural => Get("Dept_clinical_plural");
	public static string Tab_Received => Get("Tab_Received");
	public static string Tab_Sent => Get("Tab_Sent");
	public static string Sent_Empty => Get("Sent_Empty");
	public static string Sent_EmptyHint => Get("Sent_EmptyHint");
	public static string Compose_Title => Get("Compose_Title");
	public static string Quit_RalvoLio => Get("Quit_RalvoLio");
	public static string Section_Signal => Get("Section_Signal");
	public static string Nav_Signals => Get("Nav_Signals");
	public static string Section_Rooms => Get("Section_Rooms");
	public static string Label_NWaiting(object a0) => Format("Label_NWaiting", a0);
	public static string Label_PickRoomSidebar => Get("Label_PickRoomSidebar");
	public static string Status_DoNotDisturb => Get("Status_DoNotDisturb");
	public static string Settings_SectionGeneral => Get("Settings_SectionGeneral");
	public static string Settings_SectionUpdates => Get("Settings_SectionUpdates");
	public static string Settings_SectionAbout => Get("Settings_SectionAbout");
	public static string Settings_SectionDevice => Get("Settings_SectionDevice");
	public static string Settings_UnpairDevice => Get("Settings_UnpairDevice");
	public static string Crash_Title => Get("Crash_Title");
	public static string Crash_Body => Get("Crash_Body");
	public static string Crash_SeeWhatWillBeSent => Get("Crash_SeeWhatWillBeSent");
	public static string Crash_Send => Get("Crash_Send");
	public static string Crash_NotNow => Get("Crash_NotNow");
	public static string Crash_WeAskEveryTime => Get("Crash_WeAskEveryTime");
	/// <summary>
	/// The single value is placed into the template by Format under CurrentCulture.
	/// </summary>
	public static string Update_Available(object a0) => Format("Update_Available", a0);
	public static string Update_InstallsOnClose => Get("Update_InstallsOnClose");
	public static string Update_Rejected => Get("Update_Rejected");
}
