/*
 * Shows the library as a caller uses it: finds the thermostats on the serial ports, prints each
 * one's readings, lets the sampling timer run a few seconds and prints what it logged.
 */
using System;

namespace Thermostates.Example
{
    class Program
    {
        static void Main()
        {
            ThermostatesClass thermostates = new ThermostatesClass();
            Console.WriteLine("Thermostats found: " + thermostates.ThermostatsList.Count);
            foreach (ThermostatesClass.ThermostatClass item in thermostates.ThermostatsList)
            {
                Console.WriteLine(item.Com_Port_Name + ": " + item.Thermostate_Name +
                    ", firmware " + item.Firmware_Version +
                    ", internal " + item.Temperature_Internal_Sensor + " °C" +
                    ", external " + item.Temperature_External_Sensor + " °C" +
                    ", relay " + (item.Relay_State ? "on" : "off") +
                    ", mode " + item.Sensor_Work_Mode +
                    ", sensor " + item.Active_Sensor);
            }
            // Pause pumps the messages that make every device's sampling timer tick.
            if (thermostates.ThermostatsList.Count > 0) thermostates.ThermostatsList[0].Pause(8000);
            foreach (ThermostatesClass.ThermostatClass item in thermostates.ThermostatsList)
            {
                Console.WriteLine(item.Thermostate_Name + ": " + item.Log_Themperature.Count + " samples" +
                    ", short trend internal " + item.Trend_Short_Internal +
                    ", external " + item.Trend_Short_External);
            }
        }
    }
}
