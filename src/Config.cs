using System;

namespace WiFi_TH
{
    /// <summary>
    /// Fixed names of this build: the folder under Documents that exports and archives go to,
    /// and the prefix of the sensorN.wdf data files.
    /// </summary>
    static class Config
    {
        public const string softwarename = "WiFi Sensor Software";
        public const string sensorname = "sensor";
    }
}
