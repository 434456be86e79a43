/*
 * Drives the main window end to end by creating and showing a real form, then working it through
 * its controls, raw window messages and private fields reached by reflection. The constructor
 * points the config home at a fresh temporary folder and Dispose deletes it, so saved settings
 * never leak between tests. Helpers walk the control tree recursively to find tabs, boxes, labels,
 * buttons and list rows by position or caption. Closing runs an action while a timer dismisses any
 * message boxes and returns their captions, so tests can assert which dialog appeared. Expected
 * TOTP codes come from a separate HMAC-SHA1 helper and are compared with the label the form shows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Xunit;

// Mono's WinForms crashes when xunit runs tests in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ClipSyncProApp.Tests
{
    /// <summary>
    /// xunit builds a new instance for each test, so every test gets its own config folder, and
    /// Dispose removes it afterwards.
    /// </summary>
    public class MainFormTests : IDisposable
    {
        /// <summary>
        /// Win32 message numbers that Deliver passes straight to the form's WndProc. The names
        /// match the standard Windows constants.
        /// </summary>
        private const int WM_CLIPBOARDUPDATE = 0x031D;
        private const int WM_HOTKEY = 0x0312;
        /// <summary>
        /// A GUID in "N" format gives a 32-hex-character folder name unique to this instance. The
        /// folder is not created here; a test creates it by writing settings, or the form creates
        /// it when it saves.
        /// </summary>
        private readonly string _configHome = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Setting this before any NewForm call matters: the start test writes settings first and
        /// expects them to show as soon as the form is shown.
        /// </summary>
        public MainFormTests()
        {
            // Mono takes ApplicationData from XDG_CONFIG_HOME, so no test touches the real settings.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _configHome);
        }

        public void Dispose()
        {
            // The recursive delete takes the settings subfolder and its ini with it. The Exists
            // check covers tests that never wrote anything.
            if (Directory.Exists(_configHome)) Directory.Delete(_configHome, true);
        }

        [Fact]
        public void Start_ShowsFourTabsSampleEntriesAndSavedSettings()
        {
            // Settings live in a program subfolder under the config home. Writing them before the
            // form exists checks that startup loads them.
            Directory.CreateDirectory(Path.Combine(_configHome, "ClipSyncPro"));
            File.WriteAllLines(Path.Combine(_configHome, "ClipSyncPro", "settings.ini"),
                new[] { "license=SAVED-KEY", "endpoint=https://relay.localhost/sync" });
            using (var form = NewForm())
            {
                // All returns tab pages in control-tree order, so this also fixes the order of the
                // tabs.
                Assert.Equal(new[] { "Clipboard History", "AES-256 Vault", "TOTP 2FA Authenticator", "License & Cloud Sync" },
                    All<TabPage>(form).Select(p => p.Text));
                // Rows reads column index 2, the content column. Two sample entries are present at
                // startup.
                var rows = Rows(form);
                Assert.Equal(2, rows.Count);
                Assert.StartsWith("Welcome to ClipSync Pro", rows[0]);
                Assert.Equal("kubectl get pods -n production -o wide", rows[1]);
                // Boxes are matched by position: index 0 holds the license key and index 1 the
                // endpoint.
                var boxes = All<TextBox>(Tab(form, "License & Cloud Sync"));
                Assert.Equal("SAVED-KEY", boxes[0].Text);
                Assert.Equal("https://relay.localhost/sync", boxes[1].Text);
                // The tray icon is visible and the TOTP timer is running right after Show.
                Assert.True(Field<NotifyIcon>(form, "_trayIcon").Visible);
                Assert.True(Field<Timer>(form, "_totpTimer").Enabled);
            }
        }

        [Fact]
        public void ClipboardUpdate_CapturesNewTextOnTop()
        {
            using (var form = NewForm())
            {
                Clipboard.SetText("first copy");
                // The form reads the clipboard itself when the message arrives; wParam carries
                // nothing here.
                Deliver(form, WM_CLIPBOARDUPDATE, 0);
                Assert.Equal("first copy", Rows(form)[0]);
                // SubItems[1] is the category column.
                Assert.Equal("Clipboard", Find<ListView>(form).Items[0].SubItems[1].Text);

                // Repeats and blank text add nothing.
                Deliver(form, WM_CLIPBOARDUPDATE, 0);
                Clipboard.SetText("   ");
                Deliver(form, WM_CLIPBOARDUPDATE, 0);
                // Two samples plus "first copy" make 3. The repeat and the whitespace-only copy
                // added nothing.
                Assert.Equal(3, Rows(form).Count);

                Clipboard.SetText(new string('x', 300));
                Deliver(form, WM_CLIPBOARDUPDATE, 0);
                // A 300-character copy shows as its first 240 characters plus "...", 243
                // characters in all.
                Assert.Equal(new string('x', 240) + "...", Rows(form)[0]);
                // Only the row is cut: copying the entry back restores the whole text.
                Find<ListView>(form).Items[0].Selected = true;
                Click(form, "Copy Selected");
                Assert.Equal(new string('x', 300), Clipboard.GetText());

                // At 500 entries the oldest is dropped for the new one.
                var items = Field<List<ClipEntry>>(form, "_items");
                while (items.Count < 500) items.Add(new ClipEntry { Content = "old", Category = "Snippet" });
                // With entries at indices 0 to 499, index 498 is the second oldest. Once the
                // newest is inserted at 0 and the last is dropped, that entry moves to 499.
                var secondOldest = items[498];
                Clipboard.SetText("newest copy");
                Deliver(form, WM_CLIPBOARDUPDATE, 0);
                // The list stays capped at 500 rather than growing to 501.
                Assert.Equal(500, items.Count);
                Assert.Equal("newest copy", items[0].Content);
                Assert.Same(secondOldest, items[499]);
            }
        }

        [Fact]
        public void Search_FiltersByContentAndCategoryInAnyCase()
        {
            using (var form = NewForm())
            {
                // Find returns the first text box in tree order, which is the search box. An
                // upper-case query still matches the lower-case command, so matching ignores case.
                Find<TextBox>(form).Text = "KUBECTL";
                Assert.Equal(new[] { "kubectl get pods -n production -o wide" }, Rows(form));
                // The command text does not contain "snippet", so this match comes through the
                // entry's category.
                Find<TextBox>(form).Text = "snippet";
                Assert.Equal(new[] { "kubectl get pods -n production -o wide" }, Rows(form));
                // An empty query removes the filter and both samples come back.
                Find<TextBox>(form).Text = "";
                Assert.Equal(2, Rows(form).Count);
            }
        }

        [Fact]
        public void CopySelected_CopiesPlainEntryWithoutCapturingItAgain()
        {
            using (var form = NewForm())
            {
                // Index 1 is the sample command entry.
                Find<ListView>(form).Items[1].Selected = true;
                Click(form, "Copy Selected");
                Assert.Equal("kubectl get pods -n production -o wide", Clipboard.GetText());
                // The clipboard-update message that follows the form's own copy must not add a
                // row, so the count stays at 2.
                Deliver(form, WM_CLIPBOARDUPDATE, 0);
                Assert.Equal(2, Rows(form).Count);
            }
        }

        [Fact]
        public void ClearUnencrypted_KeepsSealedEntries()
        {
            using (var form = NewForm())
            {
                // Sealing adds a third row; clearing must remove only the two plain samples.
                Seal(form, "token-123", "pass");
                Click(form, "Clear Unencrypted");
                // Single throws unless exactly one row remains.
                Assert.Equal("Vault Secret", Find<ListView>(form).Items.Cast<ListViewItem>().Single().SubItems[1].Text);
            }
        }

        [Fact]
        public void Seal_AddsVaultEntryAndRefusesBlankInput()
        {
            using (var form = NewForm())
            {
                // A box captioned like the vault tab signals success.
                Assert.Equal(new[] { "AES-256 Vault" }, Seal(form, "hunter2-secret", "pass"));
                // New entries go on top, so index 0 is the sealed one.
                var entry = (ClipEntry)Find<ListView>(form).Items[0].Tag;
                Assert.Equal("Vault Secret", entry.Category);
                Assert.True(entry.Encrypted);
                // Decoding the base64 payload as UTF-8 checks that the plaintext is not stored
                // readable inside it.
                Assert.DoesNotContain("hunter2", Encoding.UTF8.GetString(Convert.FromBase64String(entry.CipherPayload)));
                // Box 2, the secret input, is emptied after sealing.
                Assert.Equal("", All<TextBox>(Tab(form, "AES-256 Vault"))[2].Text);

                // A blank secret or a whitespace passphrase each bring up a box with a different
                // caption and add no row. The count stays at 3: two samples plus one sealed entry.
                Assert.Equal(new[] { "ClipSync Pro Vault" }, Seal(form, "  ", "pass"));
                Assert.Equal(new[] { "ClipSync Pro Vault" }, Seal(form, "secret", " "));
                Assert.Equal(3, Rows(form).Count);
            }
        }

        [Fact]
        public void Decrypt_CopiesSecretOnlyWithRightPassphraseAndIntactPayload()
        {
            using (var form = NewForm())
            {
                Seal(form, "hunter2-secret", "right pass");
                var list = Find<ListView>(form);
                list.Items[0].Selected = true;
                // OnDoubleClick is protected, so it is called by reflection. It runs inside
                // Closing because a successful decrypt shows a message box.
                var closed = Closing(form, () => typeof(ListView).GetMethod("OnDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(list, new object[] { EventArgs.Empty }));
                Assert.Equal(new[] { "ClipSync Pro Vault" }, closed);
                Assert.Equal("hunter2-secret", Clipboard.GetText());

                Clipboard.SetText("untouched");
                var passphraseBox = All<TextBox>(Tab(form, "AES-256 Vault"))[1];
                passphraseBox.Text = "wrong pass";
                // The payload is intact, so the wrong passphrase alone causes this failure.
                Assert.Equal(new[] { "Decryption Failed" }, Click(form, "Copy Selected"));

                passphraseBox.Text = "right pass";
                var entry = (ClipEntry)list.Items[0].Tag;
                var payload = Convert.FromBase64String(entry.CipherPayload);
                // An IV byte: CBC alone would still decrypt, with the secret's first letter changed.
                payload[16] ^= 1;
                entry.CipherPayload = Convert.ToBase64String(payload);
                Assert.Equal(new[] { "Decryption Failed" }, Click(form, "Copy Selected"));

                // Shorter than salt, IV and tag together.
                entry.CipherPayload = Convert.ToBase64String(new byte[63]);
                // A payload of 63 zero bytes must be rejected with the same failure box, not
                // throw.
                Assert.Equal(new[] { "Decryption Failed" }, Click(form, "Copy Selected"));
                Assert.Equal("untouched", Clipboard.GetText());
            }
        }

        [Fact]
        public void Totp_ShowsRfc6238CodeForBase32SecretAndPlaceholderOtherwise()
        {
            // JBSWY3DPEHPK3PXP is the Base32 of these ten bytes.
            var key = Encoding.ASCII.GetBytes("Hello!").Concat(new byte[] { 0xDE, 0xAD, 0xBE, 0xEF }).ToArray();
            using (var form = NewForm())
            {
                var labels = All<Label>(Tab(form, "TOTP 2FA Authenticator"));
                var secretBox = All<TextBox>(Tab(form, "TOTP 2FA Authenticator"))[0];
                // Both spellings must give the same code, so the form has to accept lower case,
                // spaces, hyphens and "=" padding.
                foreach (var secret in new[] { "JBFHX9CSUMMI2IFV", "jbsw y3dp-ehpk 3pxp==" })
                {
                    long step;
                    // The loop retries if a 30-second boundary passes while the text is set. This
                    // ensures the expected code uses the same time step the form used.
                    do
                    {
                        step = UnixSeconds() / 30;
                        secretBox.Text = secret;
                    } while (step != UnixSeconds() / 30);
                    string code = Totp(key, step);
                    // The form shows the six digits grouped three and three, for example "123
                    // 456".
                    Assert.Equal(code.Substring(0, 3) + " " + code.Substring(3), labels[1].Text);
                    Assert.StartsWith("Renews in ", labels[2].Text);
                    secretBox.Text = "";
                }

                // "1" lies outside the Base32 alphabet, so the whole secret is rejected.
                secretBox.Text = "JBRUF4RFHVWA9RB8";
                Assert.Equal("--- ---", labels[1].Text);
                Assert.Equal("Enter a valid Base32 secret (A-Z, 2-7)", labels[2].Text);
            }
        }

        [Fact]
        public void CopyTotpCode_CopiesSixDigitsAndNothingForPlaceholder()
        {
            using (var form = NewForm())
            {
                // The default secret is not Base32, so the placeholder shows.
                Clipboard.SetText("before");
                // Pressing copy while the placeholder shows must leave the clipboard untouched.
                Click(form, "Copy 6-Digit Code");
                Assert.Equal("before", Clipboard.GetText());

                All<TextBox>(Tab(form, "TOTP 2FA Authenticator"))[0].Text = "JBFHX9CSUMMI2IFV";
                Click(form, "Copy 6-Digit Code");
                // The copied code is the label's text with the grouping space removed.
                Assert.Equal(All<Label>(Tab(form, "TOTP 2FA Authenticator"))[1].Text.Replace(" ", ""), Clipboard.GetText());
                Assert.Matches("^[0-9]{6}$", Clipboard.GetText());
            }
        }

        [Fact]
        public void SaveSettings_WritesIniThatANewWindowLoads()
        {
            using (var form = NewForm())
            {
                var boxes = All<TextBox>(Tab(form, "License & Cloud Sync"));
                // Padding and lower case test how the input is normalized on save.
                boxes[0].Text = "  cspro-abc ";
                boxes[1].Text = " https://relay.localhost/sync ";
                Assert.Equal(new[] { "ClipSync Pro" }, Click(form, "Activate & Save Settings"));
                // The license is trimmed and upper-cased, the endpoint only trimmed. Both are
                // written as key=value lines in this order.
                Assert.Equal(new[] { "license=CSPRO-ABC", "endpoint=https://relay.localhost/sync" },
                    File.ReadAllLines(Path.Combine(_configHome, "ClipSyncPro", "settings.ini")));
                // Too short for a key: the tier stays Community.
                Assert.StartsWith("Current Tier: Community", All<Label>(Tab(form, "License & Cloud Sync"))[2].Text);
            }
            // A second window reads the file the first one wrote.
            using (var form = NewForm())
            {
                var boxes = All<TextBox>(Tab(form, "License & Cloud Sync"));
                Assert.Equal("CSPRO-ABC", boxes[0].Text);
                Assert.Equal("https://relay.localhost/sync", boxes[1].Text);
            }
        }

        [Fact]
        public void HotkeyAndTrayDoubleClick_BringWindowForward()
        {
            using (var form = NewForm())
            {
                form.Hide();
                // Only hotkey id 9001 brings the window forward; another id such as 1234 leaves it
                // hidden.
                Deliver(form, WM_HOTKEY, 1234);
                Assert.False(form.Visible);
                Deliver(form, WM_HOTKEY, 9001);
                Assert.True(form.Visible);

                form.Hide();
                var tray = Field<NotifyIcon>(form, "_trayIcon");
                // NotifyIcon's OnDoubleClick is protected, so it is called by reflection to
                // simulate the user's double-click.
                typeof(NotifyIcon).GetMethod("OnDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(tray, new object[] { EventArgs.Empty });
                Assert.True(form.Visible);
            }
        }

        /// <summary>
        /// Showing the form makes its handle and load-time setup exist before tests message or
        /// inspect it.
        /// </summary>
        private static MainForm NewForm()
        {
            var form = new MainForm();
            form.Show();
            return form;
        }

        /// <summary>
        /// Box 1 takes the passphrase and box 2 the secret; box 0 is not touched.
        /// </summary>
        private static string[] Seal(MainForm form, string secret, string passphrase)
        {
            var boxes = All<TextBox>(Tab(form, "AES-256 Vault"));
            boxes[1].Text = passphrase;
            boxes[2].Text = secret;
            return Click(form, "Seal into Encrypted Vault");
        }

        // Clicks the button on its own tab and returns the captions of the message boxes it showed.
        private static string[] Click(MainForm form, string text)
        {
            // Single throws if the caption is missing or used by more than one button.
            var button = All<Button>(form).Single(b => b.Text == text);
            var tabs = Find<TabControl>(form);
            // Contains also checks nested controls, so this finds the tab holding the button at
            // any depth.
            tabs.SelectedTab = (TabPage)tabs.TabPages.Cast<TabPage>().Single(p => p.Contains(button));
            return Closing(form, button.PerformClick);
        }

        // A modal box waits for its own loop, so a timer started beforehand closes it.
        private static string[] Closing(MainForm form, Action action)
        {
            var captions = new List<string>();
            // A WinForms timer ticks on the UI thread, which the modal box's message loop keeps
            // pumping, so the handler runs while action() is still blocked.
            using (var closer = new Timer { Interval = 100 })
            {
                closer.Tick += (s, e) =>
                {
                    // ToList takes a snapshot because closing a box changes Application.OpenForms
                    // during the loop.
                    foreach (var box in Application.OpenForms.Cast<Form>().Where(f => !(f is MainForm)).ToList())
                    {
                        captions.Add(box.Text);
                        box.Close();
                    }
                };
                closer.Start();
                action();
            }
            // If no box appeared, the result is an empty array.
            return captions.ToArray();
        }

        private static void Deliver(MainForm form, int msg, int wParam)
        {
            // WndProc is protected and is called by reflection, so the form handles the message as
            // if the OS had sent it.
            var message = Message.Create(form.Handle, msg, new IntPtr(wParam), IntPtr.Zero);
            typeof(MainForm).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { message });
        }

        private static T Field<T>(MainForm form, string name)
        {
            // If the field name is wrong, GetField returns null and this throws
            // NullReferenceException.
            return (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        private static List<string> Rows(MainForm form)
        {
            return Find<ListView>(form).Items.Cast<ListViewItem>().Select(i => i.SubItems[2].Text).ToList();
        }

        private static TabPage Tab(MainForm form, string text)
        {
            return All<TabPage>(form).Single(p => p.Text == text);
        }

        private static T Find<T>(Control root) where T : Control
        {
            // First throws if no control of the type exists.
            return All<T>(root).First();
        }

        /// <summary>
        /// The walk is depth-first with each parent listed before its children, in Controls order.
        /// Every index the tests use depends on this order.
        /// </summary>
        private static List<T> All<T>(Control root) where T : Control
        {
            var found = new List<T>();
            foreach (Control child in root.Controls)
            {
                if (child is T match) found.Add(match);
                found.AddRange(All<T>(child));
            }
            return found;
        }

        private static long UnixSeconds()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        private static string Totp(byte[] key, long step)
        {
            // RFC 4226 hashes the counter as 8 big-endian bytes, so little-endian hosts reverse
            // it.
            var counter = BitConverter.GetBytes(step);
            if (BitConverter.IsLittleEndian) Array.Reverse(counter);
            using (var hmac = new HMACSHA1(key))
            {
                var hash = hmac.ComputeHash(counter);
                // Dynamic truncation: the low nibble of the last byte picks an offset from 0 to
                // 15. Its four bytes end at index 18 at most, inside the 20-byte SHA-1 hash.
                int offset = hash[19] & 0x0F;
                // Masking with 0x7f clears the top bit, leaving a 31-bit non-negative value.
                int bin = ((hash[offset] & 0x7f) << 24) | (hash[offset + 1] << 16) | (hash[offset + 2] << 8) | hash[offset + 3];
                // Taking the value modulo one million and zero-padding it gives six digits; for
                // example, a remainder of 1234 becomes "001234".
                return (bin % 1000000).ToString("D6");
            }
        }
    }
}
