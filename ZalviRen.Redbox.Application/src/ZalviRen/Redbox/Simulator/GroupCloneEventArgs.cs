/*
 * Carries a group id and the group table rows that a simulated device raises when its group is
 * cloned; the access point copies those rows to every device in that group.
 */
using System;
using System.Collections.Generic;
using ZalviRen.nLight.Ids;
using ZalviRen.Redbox.Application.Models.ApplicationTypes;

namespace ZalviRen.Redbox.Simulator
{
    public class GroupCloneEventArgs : EventArgs
    {
        public string GroupId { get; private set; }
        public List<byte[]> GroupTable { get; private set; }
        public GroupCloneEventArgs(List<byte[]> groupTable, string groupId)
        {
            GroupTable = groupTable;
            GroupId = groupId;
        }
    }
}
