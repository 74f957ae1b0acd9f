using System;
using System.Runtime.InteropServices;
using System.Threading;
using ThermalHelper;

namespace ThermalMonitor
{
    // Does the part of the lighting service that hosts ThermalHelper through COM:
    // creates it as IThermalHelper, initialises it when needed and polls the temperature.
    class Program
    {
        static void Main(string[] args)
        {
            IThermalHelper helper = new ThermalHelper.ThermalHelper();
            Console.WriteLine("XTU found: " + helper.CheckIsSuppurt());

            for (int i = 0; i < 5; i++)
            {
                try
                {
                    // A failed DoInit leaves IsInit false, so initialisation is retried on the
                    // next pass.
                    if (!helper.IsInit())
                    {
                        helper.DoInit();
                        Console.WriteLine("Helper initialised: " + helper.IsInit());
                    }
                    // The value is tenths of a degree: 452 means 45.2 °C.
                    Console.WriteLine("Temperature (Celsius x 10): " + helper.GetTemperatureData());
                }
                catch (Exception e)
                {
                    // GetHRForException gives the HRESULT carried by the exception, printed as
                    // eight hex digits.
                    Console.WriteLine("Call failed: HRESULT 0x" + Marshal.GetHRForException(e).ToString("X8") + ", " + e.GetType().Name + ": " + e.Message);
                }
                Thread.Sleep(1000);
            }
        }
    }
}
