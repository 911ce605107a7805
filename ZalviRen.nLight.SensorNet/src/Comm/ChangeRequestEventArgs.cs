/*
 * Event data naming a device, the subject of the change and a pole number; the pole number is zero
 * when the constructor is not given one.
 */
using System;
using ZalviRen.nLight.Ids;
using ZalviRen.nLight.SensorNet.Packets;

namespace ZalviRen.nLight.SensorNet.Comm
{
    public class ChangeRequestEventArgs : EventArgs
    {
        public DeviceId DeviceId { get; set; }

        public SensorNetSubject Subject { get; set; }
        public int PoleNumber { get; set; }

        public ChangeRequestEventArgs(DeviceId deviceId, SensorNetSubject subject, int poleNumber = 0)
        {
            DeviceId = deviceId;
            Subject = subject;
            PoleNumber = poleNumber;
        }
    }
}
