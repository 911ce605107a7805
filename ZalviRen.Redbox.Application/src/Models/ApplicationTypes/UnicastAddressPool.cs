/*
 * Keeps free unicast addresses as contiguous ranges, one inner list per range. Handing out
 * addresses removes them from the pool, and an empty range is dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalviRen.WRC.Core.Addresses;

namespace ZalviRen.Redbox.Application.Models.ApplicationTypes
{
    public class UnicastAddressPool : List<List<UnicastAddress>>
    {
        private const int MaxRange = 1000;

        public UnicastAddressPool(int startIndex, int range)
        {
            this.AddNewRange(startIndex, range);
        }

        public int LargestRangeSize => this.Any() ? this.OrderByDescending(x => x.Count).FirstOrDefault().Count : 0;

        public UnicastAddressPool()
        {
        }

        public void AddNewRange(int startIndex, int range)
        {
            // Bad input is ignored without error: a negative start, a zero or negative range, or
            // more than MaxRange addresses adds nothing. AddNewRange(10, 3) adds addresses 10, 11
            // and 12.
            if (startIndex >= 0 && range > 0 && range <= MaxRange)
            {
                this.Add(
                    Enumerable.Range(startIndex, range).Select(index => new UnicastAddress(index)).ToList());
            }
        }

        public List<UnicastAddress> GetAddresses(int quantity)
        {
            var addressList = new List<UnicastAddress>();
            // Takes the first range in insertion order that can cover the whole quantity, not the
            // smallest one. With ranges [1..5] and [20..29], asking for 7 returns 20 to 26 and
            // leaves 27 to 29. If no range fits, an empty list is returned.
            var unicastAddressList = this.FirstOrDefault(p => p.Count >= quantity);
            if (unicastAddressList != null)
            {
                addressList = unicastAddressList.OrderBy(p => p.Index).Take(quantity).ToList();

                addressList.ForEach(aL => unicastAddressList.Remove(aL));

                if (!unicastAddressList.Any())
                {
                    Remove(unicastAddressList);
                }
            }

            return addressList;
        }
    }
}
