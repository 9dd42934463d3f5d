/*
 * Runs the built program with --shot and with --shotpair, each writing a PNG of one window, and
 * checks that each picture's size equals the Size of a newly made window of the same kind. Signing
 * in first gives the program a saved account to show.
 */
using System.Drawing;
using System.IO;
using Xunit;

namespace RENNERIO.Dump.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void Shot_and_shotpair_write_pngs_of_the_windows()
        {
            using (Cloud c = new Cloud())
            {
                c.SignedIn();
                string main = Path.Combine(c.Dir, "main.png"), pair = Path.Combine(c.Dir, "pair.png");
                Cloud.Run("--shot \"" + main + "\"");
                Cloud.Run("--shotpair \"" + pair + "\"");
                using (Bitmap b = new Bitmap(main))
                using (MainForm f = new MainForm(new Engine(new Settings(), new State()), false))
                    Assert.Equal(f.Size, b.Size);
                using (Bitmap b = new Bitmap(pair))
                using (PairForm f = new PairForm(new Settings(), null))
                    Assert.Equal(f.Size, b.Size);
            }
        }
    }
}
