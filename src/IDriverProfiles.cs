using System;

// O banco de perfis do driver de vídeo (NvidiaProfiles): achar/criar o perfil de um executável e ler,
// gravar ou apagar um valor dele.
internal interface IDriverProfiles
{
	bool FindApplication(string exe, out IntPtr profile);
	bool FindProfile(string name, out IntPtr profile);
	IntPtr CreateProfile(string name);
	void CreateApplication(IntPtr profile, string exe);
	void DeleteProfile(IntPtr profile);
	bool GetUserValue(IntPtr profile, uint id, out uint value);
	void SetValue(IntPtr profile, uint id, uint value);
	void DeleteValue(IntPtr profile, uint id);
	void Save();
}
