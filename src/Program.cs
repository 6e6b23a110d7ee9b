/*
 * Runs the start or stop sequence depending on a single case-insensitive argument and ignores any
 * other input.
 */
using System;

namespace DriverCaller
{
    class Program
    {
        static void Main(string[] args)
        {
            // Any argument count other than one exits without doing anything.
            if (args.Length != 1)
            {
                return;
            }

            if (args[0].ToLower() == "start")        //启动驱动程序
            {
                CDriverHelper cd = new CDriverHelper();
                cd.StartDrivers();
            }
            else if (args[0].ToLower() == "stop")     //停止驱动程序
            {
                CDriverHelper cd = new CDriverHelper();
                cd.StopDrivers();
            }
        }
    }

} // end namespace DriverCaller
