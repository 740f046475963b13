/*
 * Plain container pairing a version string with a list of Device objects.
 */
using System.Collections.Generic;

namespace PelvoBex.Classes
{
    class SerializableDeviceStorage
    {
        public string Version;
        public List<Device> Devices;
    }
}
