/*
 * Drives the UpdateEnt wizard with its Load handler detached, pressing the buttons through their
 * click handlers and checking each page. A temporary folder holds the notes file. Some tests
 * remove or add the archiver's shell registration, so it is noted first and put back by Dispose.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    public class UpdateEntTests : IDisposable
    {
        private const string ArchiverKey = @"WinRAR\Shell\Open\Command";
        private readonly string dir;
        private readonly string missingKey;
        private readonly object archiver;
        private readonly global::UpdateEnt.UpdateEnt wizard;

        /// <summary>
        /// Load reads the process's own command line, so the wizard is shown without it and given
        /// what Load would set from the main program's arguments.
        /// </summary>
        public UpdateEntTests()
        {
            // The archiver's registration lasts on the machine: note the first key of its path
            // that is missing, or the command, so that Dispose leaves it as it was.
            string[] keys = ArchiverKey.Split('\\');
            // Walks the path one key deeper at a time and stops at the first missing one; if all
            // exist, the open command's default value is kept instead.
            for (int i = 1; i <= keys.Length && missingKey == null; i++)
            {
                string path = string.Join("\\", keys, 0, i);
                using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(path))
                {
                    if (key == null)
                        missingKey = path;
                    else if (i == keys.Length)
                        archiver = key.GetValue("");
                }
            }
            dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            File.WriteAllLines(Path.Combine(dir, "notes.txt"), new[] { "Fixed one thing", "Added another" });
            wizard = new global::UpdateEnt.UpdateEnt();
            // A delegate made for the same instance and private method equals the attached
            // handler, so -= removes it.
            wizard.Load -= (EventHandler)Delegate.CreateDelegate(typeof(EventHandler), wizard, "UpdateEnt_Load");
            // The fourth entry names the notes file and the fifth gives a link as address then
            // text, split at the comma. The later entries are passed on when the main program
            // restarts.
            Reflect.Set(wizard, "progParams", new[] { "UpdateEnt.exe", "4242", dir + "\\update.zip", Path.Combine(dir, "notes.txt"), "http://localhost/notes,Release notes", "--again" });
            Reflect.Set(wizard, "workDir", dir);
            wizard.Show();
        }

        public void Dispose()
        {
            wizard.Dispose();
            Directory.Delete(dir, true);
            // Deleting from the first missing key removes everything the tests created below it;
            // otherwise the noted command is written back.
            if (missingKey != null)
                Registry.ClassesRoot.DeleteSubKeyTree(missingKey, false);
            else
                RegisterArchiver(archiver);
        }

        private static void RegisterArchiver(object command)
        {
            using (RegistryKey key = Registry.ClassesRoot.CreateSubKey(ArchiverKey))
            {
                if (command != null)
                    key.SetValue("", command);
            }
        }

        private T Control<T>(string name)
        {
            return (T)Reflect.Get(wizard, name);
        }

        private void Click(string button)
        {
            // The tests pass a null sender.
            Reflect.Call(wizard, button + "_Click", null, EventArgs.Empty);
        }

        [Fact]
        public void LoadPutsTheVersionIntoTheTitle()
        {
            Version version = typeof(global::UpdateEnt.UpdateEnt).Assembly.GetName().Version;
            // Load needs at least 5 command-line arguments, or else it shows a message box that
            // would halt the run.
            Assert.True(Environment.GetCommandLineArgs().Length >= 5, "with fewer arguments Load shows a message box");
            try
            {
                Reflect.Call(wizard, "UpdateEnt_Load", null, EventArgs.Empty);
            }
            catch (ArgumentOutOfRangeException)
            {
                // Load goes on to read the test host's own arguments as the main program's.
            }
            // The title and the picture must already be set when Load stops.
            Assert.Equal("Entity Updater v" + version.Major + "." + version.Minor, Control<Label>("lblEntityUpdater").Text);
            Assert.Equal(new Size(192, 338), Control<PictureBox>("pictureBox").Image.Size);
        }

        [Fact]
        public void NextShowsTheReleaseNotesAndTheLink()
        {
            Click("btnNext");
            ListBox list = Control<ListBox>("listBox1");
            LinkLabel link = Control<LinkLabel>("linkLabel");
            Assert.True(list.Visible);
            // The notes file's lines become the list items, one per line.
            Assert.Equal(new object[] { "Fixed one thing", "Added another" }, list.Items.Cast<object>());
            Assert.True(link.Visible);
            Assert.Equal("Release notes", link.Text);
            Assert.Equal("http://localhost/notes", link.Links[0].LinkData);
        }

        [Fact]
        public void WithAnArchiverRegisteredTheInstancesPageOffersInstall()
        {
            RegisterArchiver("archiver \"%1\"");
            Click("btnNext");
            Click("btnNext");
            Button next = Control<Button>("btnNext");
            // Two presses of Next reach the instances page, where Install is offered and usable
            // once an archiver command is registered.
            Assert.Equal("&Install", next.Text);
            Assert.True(next.Enabled);
            Assert.False(Control<LinkLabel>("linkLabel").Visible);
        }

        [Fact]
        public void WithNoArchiverRegisteredTheInstancesPageOffersItsDownloadInsteadOfInstall()
        {
            Registry.ClassesRoot.DeleteSubKeyTree(ArchiverKey, false);
            Click("btnNext");
            Click("btnNext");
            Button next = Control<Button>("btnNext");
            LinkLabel link = Control<LinkLabel>("linkLabel");
            Assert.Equal("&Install", next.Text);
            // Without one, Install stays disabled and the link shows its own target as its text;
            // no instances are listed.
            Assert.False(next.Enabled);
            Assert.True(link.Visible);
            Assert.Equal(link.Text, link.Links[0].LinkData);
            Assert.Empty(Control<ListBox>("listBox1").Items);
        }

        [Fact]
        public void CloseRestartsTheMainProgramWithItsArgumentsWhenReloadIsChecked()
        {
            // The main program's stand-in writes the arguments it gets, one a line.
            string restart = Path.Combine(dir, "entity.exe"), received = Path.Combine(dir, "args.txt");
            // The script writes to a .part file and then renames it, so the poll below never reads
            // a half-written list.
            File.WriteAllText(restart, "#!/bin/sh\nprintf '%s\\n' \"$@\" > " + received + ".part && mv " + received + ".part " + received + "\n");
            Process.Start("chmod", "+x " + restart).WaitForExit();
            // The notes and link entries are empty; the arguments from "--again" on include a
            // space and a trailing backslash, which must reach the restarted program unchanged.
            Reflect.Set(wizard, "progParams", new[] { "UpdateEnt.exe", "4242", dir + "\\update.zip", "", "", "--again", "two words", "C:\\Data\\" });
            // Jumping to page 4 and showing the reload box sets up the last page without walking
            // through the install.
            Reflect.Set(wizard, "page", 4);
            Reflect.Call(wizard, "doPage", 4);
            Control<CheckBox>("checkBox").Visible = true;
            Click("btnNext");

            DateTime end = DateTime.Now.AddSeconds(10);
            while (!File.Exists(received) && DateTime.Now < end)
                Thread.Sleep(50);
            // Ten seconds of polling covers the process start, and the wizard must also have
            // closed.
            Assert.Equal(new[] { "--again", "two words", "C:\\Data\\" }, File.ReadAllLines(received));
            Assert.True(wizard.IsDisposed);
        }

        [Fact]
        public void BackReturnsToThePreviousPageWithNextEnabled()
        {
            Registry.ClassesRoot.DeleteSubKeyTree(ArchiverKey, false);
            Click("btnNext");
            Click("btnNext");
            Click("btnBack");
            Button next = Control<Button>("btnNext");
            Assert.Equal("&Next", next.Text);
            Assert.True(next.Enabled);
            // Back from the instances page restores the notes page with both lines and with Next
            // usable; a second Back reaches the first page, where Back is off.
            Assert.Equal(2, Control<ListBox>("listBox1").Items.Count);
            Assert.True(Control<Button>("btnBack").Enabled);

            Click("btnBack");
            Assert.False(Control<Button>("btnBack").Enabled);
            Assert.False(Control<ListBox>("listBox1").Visible);
        }
    }
}
