using System.Collections.Generic;
using System.Linq;
using Xunit;
using ZalviRen.nLight.Ids;
using ZalviRen.nLight.SensorNet.Comm;
using ZalviRen.nLight.SensorNet.Packets;
using ZalviRen.nLight.SensorNet.Packets.AirEcy;
using ZalviRen.nLight.SensorNet.Packets.Metadata;
using ZalviRen.nLight.SensorNet.Packets.Redbox;
using ZalviRen.nLight.SensorNet.Packets.Settings;
using ZalviRen.nLight.SensorNet.Redbox;
using ZalviRen.nLight.SensorNet.Scenes;
using ZalviRen.nLight.SensorNet.Settings;

namespace ZalviRen.Tests.SensorNet
{
    public class PacketTests
    {
        private static readonly DeviceId AccessPoint = DeviceId.RedboxConnectedId;
        private static readonly DeviceId Device = new DeviceId("00A1B2C3");

        private static SensorNetPacket Reply(SensorNetSubject subject, params byte[] payload)
        {
            // Replies go through the wire form, as the link reads them.
            return SensorNetPacket.FromBytes(new SensorNetPacket(AccessPoint, Device, subject, payload).GetBytes());
        }

        [Fact]
        public void RedboxExtendedPacket_FramesParsesAndMatchesItsReplies()
        {
            var read = new RedboxPacket(Device, AccessPoint, RedboxSubject.ReadGroupTableChunk, GroupTableRequestPayload.FromValues(30, 30));
            var bytes = read.GetBytes();

            // Sync, destination, source, total length, subject C7, extended subject 23, payload, checksum.
            Assert.Equal(new byte[] { 0xA5, 0x00, 0xA1, 0xB2, 0xC3, 0xFF, 0xFF, 0xFF, 0xFA, 17, 0xC7, 0x23 }, bytes.Take(12));
            var parsed = new RedboxPacket(SensorNetPacket.FromBytes(bytes));
            Assert.Equal(RedboxSubject.ReadGroupTableChunk, parsed.ExtendedSubject);
            Assert.Equal(bytes, parsed.GetBytes());

            var corrupt = (byte[])bytes.Clone();
            corrupt[12] ^= 0x01;
            Assert.Throws<SensorNetPacketFormatException>(() => SensorNetPacket.FromBytes(corrupt));

            // A reply echoes C7 and the extended subject.
            Assert.True(Reply(SensorNetSubject.Ack, 0xC7, 0x23, 0x00, 0x1E, 0x00).IsResponseTo(read, SensorNetRequestOptions.None));
            Assert.False(Reply(SensorNetSubject.Ack, 0xC7, 0x18, 0x00, 0x1E, 0x00).IsResponseTo(read, SensorNetRequestOptions.None));

            // A group table write reply must also echo the chunk offset.
            var write = new RedboxPacket(Device, AccessPoint, RedboxSubject.WriteGroupTableChunk, GroupTableRequestPayload.FromValues(30, 2, new byte[] { 1, 2 }));
            var offset = write.GetBytes().Skip(12).Take(2).ToArray();
            Assert.True(Reply(SensorNetSubject.Ack, 0xC7, 0x22, offset[0], offset[1], 0x00).IsResponseTo(write, SensorNetRequestOptions.None));
            Assert.False(Reply(SensorNetSubject.Ack, 0xC7, 0x22, offset[0], (byte)(offset[1] + 1), 0x00).IsResponseTo(write, SensorNetRequestOptions.None));
        }

        [Fact]
        public void AirEcyPacket_ReadsAGroupLabel()
        {
            var request = new AirEcyPacket(Device, AccessPoint, AirEcySubject.GetGroupLabel, new byte[] { 0x12, 0x34 });
            Assert.Equal(new byte[] { 0xC9, 0x04, 0x12, 0x34 }, request.GetBytes().Skip(10).Take(4));

            var reply = Reply(SensorNetSubject.Ack, ReadGroupLabelResponsePayload.FromValue(0x1234, "Lobby").GetBytes());
            Assert.True(reply.IsResponseTo(request, SensorNetRequestOptions.None));
            var label = new ReadGroupLabelResponsePayload(reply.Payload);
            Assert.True(label.IsValid);
            Assert.Equal("Lobby", label.Label);

            // The label reply of another extended subject is not this request's reply.
            var other = new AirEcyPacket(Device, AccessPoint, AirEcySubject.GetSiteId);
            Assert.False(reply.IsResponseTo(other, SensorNetRequestOptions.None));
        }

        [Fact]
        public void SettingsReadAndWrite_MatchTheirReplies()
        {
            var settings = new byte[] { 0x02, 0x0C, 0x05, 0x01 }.Concat(new byte[26]).ToArray();

            var read = new SensorNetPacket(Device, AccessPoint, SensorNetSubject.ReadDefaultSettings);
            var readReply = Reply(SensorNetSubject.ReadDefaultSettings, settings);
            Assert.True(readReply.IsResponseTo(read, SensorNetRequestOptions.None));
            var payload = new SettingsPayload(DataFieldNamespace.StandardSettings, readReply.Payload);
            Assert.Equal(SettingFormatKeys.NCMR2P, payload.SettingFormatKey.Type);

            var write = new SensorNetPacket(Device, AccessPoint, SensorNetSubject.WriteDefaultSettings, payload);
            Assert.True(Reply(SensorNetSubject.Ack, (byte)SensorNetSubject.WriteDefaultSettings).IsResponseTo(write, SensorNetRequestOptions.None));
            Assert.False(Reply(SensorNetSubject.Ack, (byte)SensorNetSubject.WriteMasterSettings).IsResponseTo(write, SensorNetRequestOptions.None));
            Assert.True(Reply(SensorNetSubject.Nack, (byte)SensorNetSubject.WriteDefaultSettings).IsResponse);

            // A subject with its own acknowledgement is answered by that subject only.
            var discovery = new SensorNetPacket(Device, AccessPoint, SensorNetSubject.Discovery);
            Assert.True(Reply(SensorNetSubject.DiscoveryResponse).IsResponseTo(discovery, SensorNetRequestOptions.None));
            Assert.Equal(SensorNetSubject.Discovery, Reply(SensorNetSubject.DiscoveryResponse).RequestSubject);
            Assert.False(Reply(SensorNetSubject.Ack, (byte)SensorNetSubject.Discovery).IsResponseTo(discovery, SensorNetRequestOptions.None));
        }

        [Fact]
        public void SceneFileHeader_CutsAnAccentedLabelToItsTwentyBytes()
        {
            // The first 20 characters take 23 UTF-8 bytes: cut to whole characters within 20 bytes.
            var header = SceneFileHeader.FromValues(2, "Réception côté jardin", SceneType.GlobalScene, SceneExpirationTime.FiveMin);

            Assert.Equal("Réception côté ja", header.GetSceneLabel());
            Assert.Equal(SceneType.GlobalScene, header.SceneType);
        }

        [Fact]
        public void EmptyLegacyGroupTable_ReadsBackWithoutDevices()
        {
            var table = new LegacyGroupTable(new GroupId("0005"), new NetworkAddress("0001"));

            var read = LegacyGroupTable.FromPayloads(table.GetPayloads().ToList());

            Assert.Equal(0, read.DeviceCount);
            Assert.Equal(table.LastSaved, read.LastSaved);
        }

        [Fact]
        public void GroupTable_HeaderCountsADeviceAddedLater()
        {
            var table = new GroupTable(new List<GroupTableDeviceRow> { GroupTableDeviceRow.FromValues(new NetworkAddress("0001"), false) });
            table.AddDevice(new NetworkAddress("0002"), true);

            var rows = table.GetPayloads().ToList();

            Assert.Equal(rows.Count, new GroupTableHeader(rows[0].GetBytes()).RowCount);
        }
    }
}
