/*
 * Prepares and starts, or stops, a driver-based filter on behalf of a command-line caller.
 * Starting picks an x86 or x64 subfolder from the processor's address width, rewrites a marker
 * line in that folder's setup file with the device paths of fixed and removable drives, then runs
 * the start script and waits for it before launching the companion application. Stopping closes or
 * kills every running instance of that application and then runs the stop script. Scripts and
 * programs run elevated from their own folder, and failures are mostly written to the console.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using System.Management;
using System.ComponentModel;
using System.Diagnostics;

namespace DriverCaller
{
    /// <summary>
    /// The enum member names are also the names of the subfolders that hold each architecture's
    /// files.
    /// </summary>
    public enum OS_TYPE
    {
       x86,
       x64
    };
    public class CDriverHelper
    {
        // The start of the drive list line that RefreshInfFile writes and later finds again.
        private const string FilterVolumePrefix = @"HKR,,""Extensions"",0x00010000";
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool DefineDosDevice(int flags,string devname,string path);
        /// <summary>
        /// Translates a drive name such as "C:" into its device path; returns 0 on failure.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int QueryDosDevice(string devname, System.Text.StringBuilder buffer, int bufSize);
        public void StartDrivers()
        {
            // The architecture folder is taken from the processor, so x64 hardware uses the x64
            // files.
            OS_TYPE osType = GetOSType();
            string strCurrentPath = AppDomain.CurrentDomain.BaseDirectory + osType.ToString();
            string infFilePath = strCurrentPath + "\\BrinolorSafeMail.inf";
            // The setup file is rewritten before the start script runs, so the script sees the
            // current drive list.
            RefreshInfFile(infFilePath);
            if (File.Exists(strCurrentPath + "\\startfilter.bat"))
            {
                // The start script is awaited so the filter is started before the companion
                // application is launched.
                RunApp(strCurrentPath + "\\startfilter.bat", true, false);
                RunApp(strCurrentPath + "\\BrinolorSafeMail.exe", false, false);
            }
            else
            {
                Console.WriteLine("不存在startfilter.bat");
            }
        }

        public void StopDrivers()
        {
            try
            {
                System.Diagnostics.Process[] myProcesses;
                myProcesses = System.Diagnostics.Process.GetProcessesByName("BrinolorSafeMail");

                foreach (Process myProcess in myProcesses)
                {
                    try
                    {
                        // CloseMainWindow returns false when the process has no main window, such as
                        // a hidden one, so those instances are killed instead. Either way the stop
                        // script waits until the instance has ended.
                        if(!myProcess.CloseMainWindow())
                        {
                            myProcess.Kill();
                        }
                        myProcess.WaitForExit();
                    }
                    catch(System.Exception e)
                    {
                        Console.Write(e.Message);
                    }
                }
            }
            catch(System.Exception e)
            {
                Console.Write(e.Message);
            }
            finally
            {
                // This block runs whether or not closing the processes threw, so the stop script
                // still runs.
                string strCurrentPath = AppDomain.CurrentDomain.BaseDirectory + GetOSType().ToString();
                if (File.Exists(strCurrentPath + "\\stopfilter.bat"))
                {
                    RunApp(strCurrentPath + "\\stopfilter.bat", false, false);
                }
                else
                {
                    Console.WriteLine("不存在stopfilter.bat");
                }
            }
        }
        //刷新inf文件，安装Driver的时候必须刷新，不然可能安装失败
        private bool RefreshInfFile(string strFile)                          
        {
            // Every line containing the marker text after its first character is replaced whole by
            // the drive list, and so is a drive list that an earlier start wrote in its place.
            string[] strs = File.ReadAllLines(strFile, System.Text.Encoding.Default);
            for (int i = 0; i < strs.Length; i++)
            {
                if (strs[i].IndexOf("TrueCryptVolume") > 0 || strs[i].StartsWith(FilterVolumePrefix))
                {
                    strs[i] = GetFilterVolumeStr();
                }
            }
            File.WriteAllLines(strFile, strs, System.Text.Encoding.Default);
            return false;
        }
        //找出所有可用的盘符构造Driver的注册表挂载，其他盘符过滤掉少部分的0级盘符写入可能造成蓝屏
        private string GetFilterVolumeStr()         
        {
            // With drives C: and D: this yields
            // HKR,,"Extensions",0x00010000,"\Device\HarddiskVolume2","\Device\HarddiskVolume3".
            string filterStr = FilterVolumePrefix + ",";
            DriveInfo[] drives = DriveInfo.GetDrives();
            foreach (DriveInfo drive in drives)
            {
                if (drive.DriveType == DriveType.Fixed || drive.DriveType == DriveType.Removable)
                {
                    // Name is like "C:\", and without its trailing backslash it gives the device
                    // name "C:" that QueryDosDevice expects (off Windows, a mount point such as "/").
                    filterStr += "\"" + GetDriveMapping(drive.Name.TrimEnd('\\')) + "\",";
                }
            }
            // With no qualifying drives, this removes the comma that ends the fixed prefix.
            filterStr = filterStr.Substring(0, filterStr.Length - 1);     //最后","去掉
            return filterStr;
        }
        //根据屏幕显示的盘符，返回挂载盘符
        private string GetDriveMapping(string strDevName)             
        {
            StringBuilder sb = new System.Text.StringBuilder(259);
            if (QueryDosDevice(strDevName, sb, sb.Capacity) == 0)
            {
                int error = Marshal.GetLastWin32Error();
                // Error 2 means the name is not defined, so such a drive contributes an empty
                // quoted entry.
                if (error == 2)
                {
                    return "";
                }
                else
                {
                    // Throw other errors.
                    throw new Win32Exception();
                }
            }
            else
            {
                // Return the success response.
                return sb.ToString();
            }
        }
        //获取系统类型x86,x64
        private OS_TYPE GetOSType()                                         
        {
            OS_TYPE ostype = OS_TYPE.x86;
            try
            {                
                // If the query returns no processors this stays empty, int.Parse throws, and the
                // catch falls back to x86.
                string AddressWidth = String.Empty;
                ConnectionOptions oConn = new ConnectionOptions();
                ManagementScope oMs = new ManagementScope("\\\\localhost", oConn);
                ObjectQuery oQuery = new ObjectQuery("select AddressWidth from Win32_Processor");
                //执行query
                ManagementObjectSearcher oSearcher = new ManagementObjectSearcher(oMs, oQuery);

                ManagementObjectCollection oReturnCollection = oSearcher.Get();

                //具体的处理过程
                foreach (ManagementObject oReturn in oReturnCollection)
                {
                    // With several processors, the value from the last one enumerated wins.
                    AddressWidth = oReturn["AddressWidth"].ToString();
                }
                
                if (64 == int.Parse(AddressWidth))
                {
                    ostype = OS_TYPE.x64;
                }
            }
            catch (Exception ex)
            {                
                Console.WriteLine(ex.ToString());
                return OS_TYPE.x86;
            }
            return ostype;
        }
        //执行一个bat文件或者exe文件
        private int RunApp(string strFile, bool WaitForExit, bool BShowWindow)      
        {
            int iRetPid = 0;
            FileInfo file = new FileInfo(strFile);
            if (file.Exists)
            {
                Process process = null;
                try
                {
                    //create a process info
                    process = new Process();
                    // The file is started by its full path, and runs from its own folder.
                    process.StartInfo.WorkingDirectory = file.DirectoryName;
                    if (BShowWindow)
                    {
                        process.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
                    }
                    else
                    {
                        process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    }
                    process.StartInfo.FileName = file.FullName;
                    // This verb asks the shell to run the file with administrator rights.
                    process.StartInfo.Verb = "RunAs";

                    process.Start();
                    if (WaitForExit)
                    {
                        process.WaitForExit();
                    }
                    // The returned value is the process id, or 0 when the file is missing or
                    // starting failed.
                    iRetPid = process.Id;
                }
                catch (System.Exception ex)
                {
                    System.Console.WriteLine("Exception Occurred :{0},{1}", ex.Message, ex.StackTrace);
                }
            }
            return iRetPid;
        }
    }
} // end namespace DriverCaller
