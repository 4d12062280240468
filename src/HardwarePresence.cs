using Microsoft.Win32;
using System;
using System.Drawing;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Windows.Forms;

// Confere se certos aparelhos existem de fato no computador agora, em vez de confiar no que já foi gravado no Registro. Quando a consulta falha, a resposta fica nula.
internal static class HardwarePresence
{
    // Classes de aparelho do Windows: sensores e biometria.
    internal static readonly Guid Sensor = new Guid("5175D334-C371-4806-B3BA-71FD53C9258D");
    internal static readonly Guid Biometric = new Guid("53D29EF7-377C-4D14-864B-EB3A85769359");

    /// <summary>
    /// The device data layout with a size field. Size must hold the struct size before the
    /// enumeration call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DeviceInfo
    {
        public int Size;
        public Guid ClassGuid;
        public int Instance;
        public IntPtr Reserved;
    }

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern IntPtr SetupDiGetClassDevs(ref Guid classGuid, IntPtr enumerator, IntPtr parent, int flags);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiEnumDeviceInfo(IntPtr set, int index, ref DeviceInfo data);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiDestroyDeviceInfoList(IntPtr set);

    // Lê só os aparelhos presentes agora. Null quando a consulta falha, para quem chama manter o caminho antigo em vez de inventar uma resposta.
    internal static bool? Present(Guid deviceClass)
    {
        try
        {
            Guid guid = deviceClass;
            // Flag 2 limits the set to devices that are present now, not devices only remembered
            // in the Registry.
            IntPtr set = SetupDiGetClassDevs(ref guid, IntPtr.Zero, IntPtr.Zero, 0x00000002);
            // -1 is the invalid handle value that signals failure, and it is answered with null.
            if (set == new IntPtr(-1)) return null;
            try
            {
                DeviceInfo data = new DeviceInfo { Size = Marshal.SizeOf(typeof(DeviceInfo)) };
                // Asks for the first device only. If index 0 exists, at least one device of this
                // class is present.
                return SetupDiEnumDeviceInfo(set, 0, ref data);
            }
            finally { SetupDiDestroyDeviceInfoList(set); }
        }
        catch { return null; }
    }

    // Algum adaptador de banda larga móvel (Wwanpp ou Wwanpp2) no computador.
    internal static bool? MobileBroadband()
    {
        try
        {
            // Only the two mobile broadband interface types count. Enumeration errors give null.
            return NetworkInterface.GetAllNetworkInterfaces().Any(n => n.NetworkInterfaceType == NetworkInterfaceType.Wwanpp || n.NetworkInterfaceType == NetworkInterfaceType.Wwanpp2);
        }
        catch { return null; }
    }
}
