using System;
using System.Collections.Generic;
using Xunit;
using ZalviRen.WRC.Core.Nodes;
using ZalviRen.WRC.Core.Nodes.Enums;

namespace ZalviRen.Tests.WrcCore
{
    public class CompositionDataTests
    {
        /// <summary>
        /// Header (CID, PID, VID, CRPL, features), then four elements: lightness server + on/off
        /// server, LC server, sensor server, on/off client. Model ids are little-endian.
        /// </summary>
        private const string Page0 = "5900010002000a000300" +
                                     "0000020000130010" +
                                     "000001000f13" +
                                     "0000010000" + "11" +
                                     "000001000110";

        [Fact]
        public void ElementTypesComeFromTheirModels()
        {
            var page = new CompositionDataPage0(Convert.FromHexString(Page0));

            Assert.Equal(new List<int> { 0 }, page.IndicesOfElementsOfType(ElementType.Output));
            Assert.Equal(new List<int> { 2 }, page.IndicesOfElementsOfType(ElementType.Sensor));
            Assert.Equal(new List<int> { 3 }, page.IndicesOfElementsOfType(ElementType.Switch));
        }
    }
}
