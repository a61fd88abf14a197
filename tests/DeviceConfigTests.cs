/*
 * Tests DeviceConfig's XML loading and storing, and AldeFenBinary's conversion of
 * address-and-bytes text into data blocks. The shared XML fixture covers keyed tables, list tables
 * and a form, so one Load exercises every table kind. Store is checked by reloading its output
 * into a new DeviceConfig.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using AldeFen.Common.Devices.Usb;
using Xunit;

namespace GardaTo.Tests
{
    public class DeviceConfigTests
    {
        /// <summary>
        /// Table names appear as "SETTINGS", "Contacts" and "syncdata", and all still load. So
        /// matching does not depend on letter case.
        /// </summary>
        const string Xml = @"<root>
  <table tableName='SETTINGS'><entry key='a'>1</entry><entry key='a'>2</entry></table>
  <table tableName='Contacts'><entry>1,Ann</entry><entry>2,Bob</entry></table>
  <table tableName='syncdata'><entry key='s'>x</entry></table>
  <table tableName='Forms'>
    <form id='3'><title>T</title>
      <field id='1'><name>Pick</name><type>PickList</type><required>Y</required><value>a,b</value><value>c</value></field>
      <field id='2'><name>Note</name><required>y</required><length>20</length></field>
    </form>
  </table>
</root>";

        /// <summary>
        /// Each call makes a new temporary file, so tests do not share input files. The files are
        /// left behind.
        /// </summary>
        static string Temp(string text)
        {
            var path = Path.GetTempFileName();
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void LoadReadsTablesByNameAndFormsWithTheirFields()
        {
            var config = new DeviceConfig();
            Assert.True(config.Load(Temp(Xml)));

            // Key "a" appears twice, and the later entry ("2") overwrites the earlier one.
            Assert.Equal("2", config.settings["a"]);
            Assert.Equal(new[] { "1,Ann", "2,Bob" }, config.contacts);
            Assert.Equal("x", config.syncData["s"]);
            var form = Assert.Single(config.forms);
            Assert.Equal(3, form.id);
            Assert.Equal("T", form.title);
            // The form declares no delimiter, so the default "," applies.
            Assert.Equal(",", form.delimiter);
            Assert.Equal(SEFormField.FormFieldType.PickListField, form.fields[0].type);
            Assert.True(form.fields[0].required);
            // The comma inside "a,b" becomes "-", so a value cannot be confused with the ","
            // delimiter. Each <value> element stays one list entry.
            Assert.Equal(new[] { "a-b", "c" }, form.fields[0].values);
            // The second field says "y" in lower case, and only "Y" makes a field required.
            Assert.False(form.fields[1].required);
            Assert.Equal(SEFormField.FormFieldType.TextField, form.fields[1].type);
            Assert.Equal(20, form.fields[1].length);
        }

        [Fact]
        public void LoadThrowsOnAMissingAttribute()
        {
            var config = new DeviceConfig();
            // A keyed table entry with no key attribute throws a plain Exception whose message
            // names the missing "key". A table without tableName also throws.
            var ex = Assert.Throws<Exception>(() => config.Load(Temp("<root><table tableName='Settings'><entry>1</entry></table></root>")));
            Assert.Contains("key", ex.Message);
            Assert.Throws<Exception>(() => config.Load(Temp("<root><table><entry key='a'>1</entry></table></root>")));
        }

        [Fact]
        public void StoreWritesTablesButNotFormsAndReloads()
        {
            var config = new DeviceConfig();
            config.Load(Temp(Xml));
            // A null value is written as empty text and reads back as "".
            config.settings["n"] = null;
            var path = Path.GetTempFileName();
            Assert.True(config.Store(path));

            var reloaded = new DeviceConfig();
            reloaded.Load(path);
            Assert.Equal("2", reloaded.settings["a"]);
            Assert.Equal("", reloaded.settings["n"]);
            Assert.Equal(config.contacts, reloaded.contacts);
            Assert.Equal("x", reloaded.syncData["s"]);
            // Forms are loaded but never stored, so the reloaded config has none.
            Assert.Empty(reloaded.forms);
        }

        [Fact]
        public void ReadBytesToDataBlocksPadsSmallGapsAndSplitsLargeOnes()
        {
            // Here 0x1000 holds 01 02, and 0x1004 leaves a two-byte gap at 0x1002–0x1003. That gap
            // is filled with 0xFF. The 27-byte gap from 0x1005 to 0x1020 instead starts a second
            // block.
            var text = "1000 01 02\n1004 03\n1020 04 05\n";
            // The conversion needs none of the three constructor arguments, so nulls are passed.
            var blocks = new AldeFenBinary(null, null, null).ReadBytesToDataBlocks(Encoding.ASCII.GetBytes(text));

            Assert.Equal(2, blocks.Count);
            Assert.Equal(0x1000u, blocks[0].Address);
            Assert.Equal(new byte[] { 1, 2, 0xFF, 0xFF, 3 }, blocks[0].Data);
            Assert.Equal(0x1020u, blocks[1].Address);
            Assert.Equal(new byte[] { 4, 5 }, blocks[1].Data);
        }
    }
}
