using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xunit;
using ZalviRen.BluetoothLE.Zone.Comm;
using ZalviRen.Foundation.BluetoothLE;
using ZalviRen.nLight.Ids;
using ZalviRen.nLight.SensorNet.Comm;
using ZalviRen.nLight.SensorNet.Packets;

namespace ZalviRen.Tests.BluetoothLEZone
{
    public class NlightBleLinkTests
    {
        private static readonly DeviceId Device = new DeviceId("00A1B2C3");

        /// <summary>
        /// An nIO-BT that accepts every request and, once it is written, notifies the given packets
        /// on the response characteristic, each after its delay.
        /// </summary>
        private class AnsweringLink : NlightBleLink
        {
            private readonly (int Delay, SensorNetPacket Packet)[] _answers;

            public AnsweringLink(params (int Delay, SensorNetPacket Packet)[] answers)
                : base(new MockBleDevice(new List<BleServiceDefinition>()))
            {
                _answers = answers;
            }

            protected override Task<bool> CheckRequestStatus(SensorNetPacket requestPacket)
            {
                return Task.FromResult(true);
            }

            protected override Task WriteAsync(Guid serviceId, Guid characteristicId, byte[] data, int offset = 0, int length = -1)
            {
                Task.Run(async () =>
                {
                    foreach (var answer in _answers)
                    {
                        await Task.Delay(answer.Delay);
                        _responseQueue.Enqueue(answer.Packet.GetBytes());
                    }
                });
                return Task.CompletedTask;
            }
        }

        [Fact]
        public async Task SendRequest_SkipsAPacketForAnotherRequest_AndTakesTheReplyThatFollows()
        {
            var request = new SensorNetRequest(new SensorNetPacket(Device, DeviceId.RedboxConnectedId, SensorNetSubject.ReadUserLabelAndFirmwareNumber), SensorNetRequestOptions.None);
            var other = new SensorNetPacket(DeviceId.RedboxConnectedId, new DeviceId("00D4E5F6"), SensorNetSubject.ReadUserLabelAndFirmwareNumber, new byte[] { 1 });
            var reply = new SensorNetPacket(DeviceId.RedboxConnectedId, Device, SensorNetSubject.ReadUserLabelAndFirmwareNumber, new byte[] { 2 });
            var link = new AnsweringLink((0, other), (200, reply));
            var response = request.WaitForResponse();

            await link.SendRequestAsync(request);

            Assert.Equal(reply.GetBytes(), (await response).GetBytes());
        }
    }
}
