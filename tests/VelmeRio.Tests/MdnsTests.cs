/*
 * Tests that a device started with mDNS on is found by browsing, and that devices are matched by
 * UUID across addresses. Each test starts devices through Device.Start inside using blocks, so
 * they stop when the test ends. EsclBackend.ListDevices merges browsed devices with
 * ManualAddresses: the same UUID yields one entry, and different UUIDs yield one entry each,
 * browsed first. Scan looks a stored device up again by its Uuid when its Id no longer answers.
 */
using System.Linq;
using System.Threading;
using VelmeRio.Core;
using VelmeRio.Core.Escl;
using Xunit;

// mDNS multicast: run only inside stubs/netns-run.
namespace VelmeRio.Tests
{
    public class MdnsTests
    {
        const string Uuid = "urn:uuid:3F2504E0-4F89-11D3-9A0C-0305E82C3301";

        [Fact]
        public void Browse_reads_the_compressed_answer_and_one_device_is_listed_per_uuid()
        {
            using (var s = Device.Start("--mdns", "on", "--uuid", Uuid))
            {
                // The answer names point back into the packet (0xC0 pointers) for every repeated name.
                var query = new byte[] { 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0, 6, 95, 117, 115, 99, 97, 110, 4, 95, 116, 99, 112, 5, 108, 111, 99, 97, 108, 0, 0, 12, 0x80, 1 };
                // Any byte at or above 0xC0 in the reply is counted, not just pointer bytes at
                // name positions, so this only gives a lower bound of four.
                Assert.True(s.Answer(query).Count(x => x >= 0xC0) >= 4);

                // Single fails if the 1500 ms browse returns no service or more than one.
                var svc = Mdns.Browse(1500).Single();
                Assert.Equal(s.O.Name + "._uscan._tcp.local", svc.Instance);
                Assert.Equal("http://" + s.Addr() + "/eSCL", svc.Url);
                Assert.Equal(s.O.Note, svc.Txt["note"]);

                // The same device added by hand under another address is recognised by its UUID.
                var b = new EsclBackend { MdnsTimeoutMs = 1500 };
                b.ManualAddresses.Add("http://127.0.0.1:" + s.O.Port + "/eSCL");
                var d = b.ListDevices().Single();
                // The key is "Escl:" plus the UUID in lower case, without the "urn:uuid:" prefix.
                Assert.Equal("Escl:3f2504e0-4f89-11d3-9a0c-0305e82c3301", d.Key);
                // Name, location and id are joined into one string so a failure shows all three at
                // once.
                Assert.Equal(s.O.Name + " " + s.O.Note + " " + s.Root(), d.Name + " " + d.Location + " " + d.Id);
            }
        }

        [Fact]
        public void An_added_address_whose_host_begins_a_discovered_host_is_still_probed()
        {
            using (var found = Device.Start("--mdns", "on", "--ip", "127.0.0.12", "--uuid", Uuid))
            using (var added = Device.Start("--ip", "127.0.0.1", "--uuid", "urn:uuid:00000000-0000-0000-0000-000000000002"))
            {
                var b = new EsclBackend { MdnsTimeoutMs = 1500 };
                b.ManualAddresses.Add(added.Addr());
                Assert.Equal(new[] { found.Root(), added.Root() }, b.ListDevices().Select(d => d.Id));
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Scan_follows_a_scanner_that_moved_by_its_uuid(bool onNetwork)
        {
            using (var s = Device.Start("--mdns", "on", "--uuid", Uuid))
            {
                // The stored Id points at a port other than the device's, so the device can only
                // be reached through its Uuid.
                var moved = "http://127.0.0.1:" + Device.FreePort() + "/eSCL";
                var dev = new ScanDevice { Backend = BackendKind.Escl, Id = moved, Name = "old",
                    Uuid = onNetwork ? "3f2504e0-4f89-11d3-9a0c-0305e82c3301" : "00000000-0000-0000-0000-000000000001" };
                var b = new EsclBackend { MdnsTimeoutMs = 1500 };
                var set = new ScanSettings { Source = PaperSource.Glass, Dpi = 75 };
                if (onNetwork)
                {
                    // The UUID matches the browsed device, so the scan succeeds and the discovered
                    // root is written back into dev.Id.
                    Assert.Equal(1, b.Scan(dev, set, new Pages(), CancellationToken.None));
                    Assert.Equal(s.Root(), dev.Id);
                }
                else
                {
                    // An unknown UUID leaves no device to follow: the scan fails as Offline and
                    // dev.Id keeps the old address.
                    Assert.Equal(ScanErrorKind.Offline, Assert.Throws<ScanException>(() => b.Scan(dev, set, new Pages(), CancellationToken.None)).Kind);
                    Assert.Equal(moved, dev.Id);
                }
            }
        }
    }
}
