/*
 * Drives the NVIDIA driver settings store through NVAPI entry points that are looked up by numeric
 * id on every call and turned into delegates. The constructor initializes the library, opens a
 * session and loads the settings, and every other method works on that session handle. Callers
 * find a profile by executable or by name, or create one and attach the executable, then read,
 * write or delete a numeric setting in it. Changes are only written to the store when Save runs.
 * Each request is built in zeroed unmanaged memory, stamped with a size-and-version header and
 * freed in a finally block. Nonzero status codes become exceptions carrying the translated action
 * text.
 */
using System;
using System.Runtime.InteropServices;

// Perfil do driver NVIDIA: ponte com a NVAPI (encontra/cria o perfil do jogo e grava o limite).

internal sealed class NvidiaProfiles : IDriverProfiles, IDisposable
{
	/// <summary>
	/// Bytes reserved for one UTF-16 string field: 4096 bytes hold 2048 chars, so WriteText stops
	/// at 2047 characters and keeps the last slot for the terminator.
	/// </summary>
	const int Text = 4096;

	/// <summary>
	/// Byte sizes of the unmanaged structs; each also goes into the header built by Version. All
	/// are multiples of 4, which lets Buffer clear them with 32-bit writes.
	/// </summary>
	const int SettingSize = 12320; // offset 8220: CurrentValue
	const int ProfileSize = 4116;
	const int AppSize = 12296;

	/// <summary>
	/// Byte offsets inside the setting buffer that GetUserValue reads and SetValue writes.
	/// </summary>
	const int OffSettingId = 4100;
	const int OffType = 4104;
	const int OffLocation = 4108;
	const int OffPredefinedFlag = 4112;
	const int OffCurrent = 8220;

	/// <summary>
	/// Two imports of the same export because the library name depends on process bitness; Fn picks
	/// one by IntPtr.Size.
	/// </summary>
	[DllImport("nvapi64.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "nvapi_QueryInterface")]
	static extern IntPtr Query64(uint id);

	[DllImport("nvapi.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "nvapi_QueryInterface")]
	static extern IntPtr Query32(uint id);

	/// <summary>
	/// Resolves an entry point on each call without caching, so every public method pays one lookup
	/// per NVAPI call.
	/// </summary>
	static T Fn<T>(uint id) where T : class
	{
		IntPtr p = IntPtr.Size == 8 ? Query64(id) : Query32(id);
		// A null pointer means this driver lacks the id; it becomes an exception instead of a
		// delegate over address zero.
		if (p == IntPtr.Zero) throw new InvalidOperationException(AppLanguage.Pick(AppLanguage.Foreign, "Função da NVAPI indisponível neste driver.", "NVAPI function not available in this driver."));
		return Marshal.GetDelegateForFunctionPointer(p, typeof(T)) as T;
	}

	/// <summary>
	/// Zero is success; any other status throws with the translated action and the raw code, e.g.
	/// status -3 gives "refused the initialization (NVAPI -3)".
	/// </summary>
	static void Check(int status, string what)
	{
		if (status != 0) throw new InvalidOperationException(
			AppLanguage.Format(AppLanguage.Foreign, "Driver NVIDIA recusou {0} (NVAPI {1}).", "The NVIDIA driver refused {0} (NVAPI {1}).", AppLanguage.T(what), status));
	}

	internal NvidiaProfiles()
	{
		int status;
		// A missing DLL or export only surfaces here, on the first call, and is turned into the
		// same "no NVIDIA driver" message.
		try { status = Fn<NoArgs>(0x0150E828u).Invoke(); } // NvAPI_Initialize
		catch (DllNotFoundException) { throw new InvalidOperationException("Driver NVIDIA não encontrado. O limitador do app funciona só com placa NVIDIA e driver instalado."); }
		catch (EntryPointNotFoundException) { throw new InvalidOperationException("Driver NVIDIA não encontrado. O limitador do app funciona só com placa NVIDIA e driver instalado."); }
		// Statuses -2 and -6 get the "driver not found" message; any other nonzero value goes
		// through Check.
		if (status == -2 || status == -6) throw new InvalidOperationException(AppLanguage.T("Driver NVIDIA não encontrado. O limitador do app funciona só com placa NVIDIA e driver instalado."));
		Check(status, "a inicialização");
		// CreateSession writes the session handle that every later method passes, so it must run
		// after initialization and before loading settings.
		Check(Fn<OutHandle>(0x0694D52Eu).Invoke(out session), "abrir os perfis"); // CreateSession
		Check(Fn<OneHandle>(0x375DBD6Bu).Invoke(session), "ler os perfis"); // LoadSettings
	}

	/// <summary>
	/// Zero until the constructor opens a session and again after Dispose.
	/// </summary>
	IntPtr session;

	static IntPtr Buffer(int size)
	{
		IntPtr p = Marshal.AllocHGlobal(size);
		// Clears the whole block so every struct field the code does not set reaches the driver as
		// zero.
		for (int i = 0; i < size; i += 4) Marshal.WriteInt32(p, i, 0);
		return p;
	}

	static void WriteText(IntPtr p, int offset, string s)
	{
		char[] c = (s ?? "").ToCharArray();
		// A null name writes just the terminator; a 3000-char name is cut to 2047 chars with the
		// terminator at offset 4094.
		int n = Math.Min(c.Length, 2047);
		for (int i = 0; i < n; i++) Marshal.WriteInt16(p, offset + i * 2, c[i]);
		Marshal.WriteInt16(p, offset + n * 2, 0);
	}

	// versão do struct = sizeof | (versão << 16)
	static uint Version(int size, int v) { return (uint)(size | (v << 16)); }

	/// <summary>
	/// Any nonzero status or a null handle returns false rather than throwing, so an unknown
	/// executable is a normal outcome.
	/// </summary>
	public bool FindApplication(string exe, out IntPtr profile)
	{
		IntPtr name = Buffer(Text);
		IntPtr app = Buffer(AppSize);
		try
		{
			WriteText(name, 0, exe);
			// Only the version header is set; the driver fills the rest of this struct.
			Marshal.WriteInt32(app, 0, (int)Version(AppSize, 1));
			return Fn<FindApp>(0xEEE566B2u).Invoke(session, name, out profile, app) == 0 && profile != IntPtr.Zero; // FindApplicationByName
		}
		finally { Marshal.FreeHGlobal(name); Marshal.FreeHGlobal(app); }
	}

	public bool FindProfile(string profileName, out IntPtr profile)
	{
		IntPtr name = Buffer(Text);
		try
		{
			WriteText(name, 0, profileName);
			// Same contract as FindApplication: false on any failure, no exception.
			return Fn<SessionPtrOut>(0x7E4A9A0Bu).Invoke(session, name, out profile) == 0 && profile != IntPtr.Zero; // FindProfileByName
		}
		finally { Marshal.FreeHGlobal(name); }
	}

	public IntPtr CreateProfile(string profileName)
	{
		IntPtr profile = Buffer(ProfileSize);
		try
		{
			// The name sits right after the 4-byte version header, at offset 4.
			Marshal.WriteInt32(profile, 0, (int)Version(ProfileSize, 1));
			WriteText(profile, 4, profileName);
			IntPtr h;
			// Throws on failure; on success the returned handle belongs to the current session.
			Check(Fn<SessionPtrOut>(0xCC176068u).Invoke(session, profile, out h), "criar o perfil do jogo"); // CreateProfile
			return h;
		}
		finally { Marshal.FreeHGlobal(profile); }
	}

	public void CreateApplication(IntPtr profile, string exe)
	{
		IntPtr app = Buffer(AppSize);
		try
		{
			Marshal.WriteInt32(app, 0, (int)Version(AppSize, 1));
			// The executable name starts at offset 8 of the application struct.
			WriteText(app, 8, exe);
			WriteText(app, OffType, exe);
			Check(Fn<SessionProfilePtr>(0x4347A9DEu).Invoke(session, profile, app), "ligar o jogo ao perfil"); // CreateApplication
		}
		finally { Marshal.FreeHGlobal(app); }
	}

	public void DeleteProfile(IntPtr profile)
	{
		// Throws through Check on any nonzero status.
		Check(Fn<SessionTwo>(0x17093206u).Invoke(session, profile), "apagar o perfil criado pelo app"); // DeleteProfile
	}

	public bool GetUserValue(IntPtr profile, uint setting, out uint value)
	{
		IntPtr s = Buffer(SettingSize);
		value = 0;
		try
		{
			Marshal.WriteInt32(s, 0, (int)Version(SettingSize, 1));
			if (Fn<GetSettingFn>(0x73BF8338u).Invoke(session, profile, setting, s) != 0) return false; // GetSetting
			// A value is reported only when both of these fields are zero; otherwise the method
			// returns false and value stays 0.
			if (Marshal.ReadInt32(s, OffLocation) != 0 || Marshal.ReadInt32(s, OffPredefinedFlag) != 0) return false;
			value = (uint)Marshal.ReadInt32(s, OffCurrent);
			return true;
		}
		finally { Marshal.FreeHGlobal(s); }
	}

	public void SetValue(IntPtr profile, uint setting, uint value)
	{
		IntPtr s = Buffer(SettingSize);
		try
		{
			Marshal.WriteInt32(s, 0, (int)Version(SettingSize, 1));
			Marshal.WriteInt32(s, OffSettingId, (int)setting);
			Marshal.WriteInt32(s, OffType, 0); // NVDRS_DWORD_TYPE
			Marshal.WriteInt32(s, OffCurrent, (int)value);
			Check(Fn<SessionProfilePtr>(0x577DD202u).Invoke(session, profile, s), "gravar o limite de FPS"); // SetSetting
		}
		finally { Marshal.FreeHGlobal(s); }
	}

	public void DeleteValue(IntPtr profile, uint setting)
	{
		int status = Fn<DeleteSettingFn>(0xE4A26362u).Invoke(session, profile, setting); // DeleteProfileSetting
		// Makes deletion idempotent: removing a setting that is already absent succeeds.
		if (status != 0 && status != -160) Check(status, "tirar o limite de FPS"); // SETTING_NOT_FOUND não é erro
	}

	public void Save()
	{
		// Until this call, changes made through the session stay in memory only.
		Check(Fn<OneHandle>(0xFCBC7E14u).Invoke(session), "salvar os perfis"); // SaveSettings
	}

	public void Dispose()
	{
		// Errors are swallowed and the handle is zeroed, so a second Dispose does nothing.
		if (session != IntPtr.Zero) { try { Fn<OneHandle>(0xDAD9CFF8u).Invoke(session); } catch { } session = IntPtr.Zero; } // DestroySession
	}

	/// <summary>
	/// Delegate shapes for the resolved entry points; Cdecl matches the imports, and every one
	/// returns the NVAPI status as int.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int NoArgs();
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int OneHandle(IntPtr session);
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int OutHandle(out IntPtr handle);
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int SessionPtrOut(IntPtr session, IntPtr data, out IntPtr profile);
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int SessionProfilePtr(IntPtr session, IntPtr profile, IntPtr data);
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int SessionTwo(IntPtr session, IntPtr profile);
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int FindApp(IntPtr session, IntPtr name, out IntPtr profile, IntPtr app);
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int GetSettingFn(IntPtr session, IntPtr profile, uint id, IntPtr setting);
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int DeleteSettingFn(IntPtr session, IntPtr profile, uint id);
}
