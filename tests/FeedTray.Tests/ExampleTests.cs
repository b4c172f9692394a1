/*
 * Drives FeedViewerForm, the example host, through its named private fields. An address is typed
 * and opened, the article list fills in the background, and selecting an article fills the
 * enclosure list and the comments control. Open returns only once the article list has items, so
 * each test can select an article at once. The enclosure test adds, removes and refuses edits
 * through dialogs answered by Ui.Answer, then saves the feed and reads the written file.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Calritia.RSS;
using Calritia.RSS.Controls;
using FeedViewer;
using Xunit;

namespace FeedTray.Tests
{
    /// <summary>
    /// The article, enclosure and comment controls, joined as the example host joins them.
    /// </summary>
    public class ExampleTests
    {
        // Each test reads the sample feed under an address of its own: the lists of a viewer that
        // another test's Exit has closed still follow the feeds they showed, and throw.
        private static FeedViewerForm Open(string address)
        {
            FeedViewerForm form = new FeedViewerForm();
            form.Show();
            Ui.Field<TextBox>(form, "address").Text = address;
            Ui.Field<Button>(form, "open").PerformClick();
            RssArticleList list = Ui.Field<RssArticleList>(form, "articleList");
            // Items appear only after the background retrieval, hence the wait.
            Ui.WaitFor(() => list.Items.Count > 0);
            return form;
        }

        /// <summary>
        /// Opens and closes the list's context menu, which enables the entries that apply.
        /// </summary>
        private static void OpenContextMenu(RssEnclosureList enclosures)
        {
            enclosures.ContextMenuStrip.Show(enclosures, 0, 0);
            enclosures.ContextMenuStrip.Close();
        }

        [Fact]
        public void FeedReadByUrlListsItsTitlesWithTheirCommentCounts()
        {
            Ui.Run(delegate
            {
                FeedViewerForm form = Open("http://www.samples.example/science.xml?viewer=counts");
                RssArticleList list = Ui.Field<RssArticleList>(form, "articleList");

                // Comment counts arrive after the titles, so the first title is waited for with
                // any number in brackets.
                Ui.WaitFor(() => Regex.IsMatch(list.Items[0].ToString(), @"^Science story 1 \(\d+\)$"));
                // The second article is expected to show (?) in place of a count.
                Assert.Equal("Science story 2 (?)", list.Items[1].ToString());
                // The viewer lists all eleven articles, whereas the unregistered menu in
                // ControlsTests stops at ten.
                Assert.Equal(11, list.Items.Count);
                form.Hide();
            });
        }

        [Fact]
        public void SelectingAnArticleShowsItsEnclosuresAndComments()
        {
            Ui.Run(delegate
            {
                FeedViewerForm form = Open("http://www.samples.example/science.xml?viewer=selection");
                // The enclosure list is asserted right after selection with no wait; only the
                // comments, which load later, are waited for.
                Ui.Field<RssArticleList>(form, "articleList").SelectedIndex = 0;

                RssEnclosureList enclosures = Ui.Field<RssEnclosureList>(form, "enclosureList");
                Assert.Equal("launch.mp3", enclosures.Items.Cast<object>().Single().ToString());
                UserCommentsControl comments = Ui.Field<UserCommentsControl>(form, "comments");
                Ui.WaitFor(() => comments.Controls.Count > 0);
                Assert.Contains(comments.Controls.Cast<Control>(), c => Ui.Field<TextBox>(c, "text").Text == "Which rocket was it?");
                form.Hide();
            });
        }

        [Fact]
        public void EnclosuresAddedAndRemovedInAnOpenedFileAreSaved()
        {
            Ui.Run(delegate
            {
                Uri file = Ui.FeedFile(Ui.Rss("<title>Edited In The Viewer</title><item><title>Episode</title>"
                    + "<enclosure url=\"http://x.example/media/old.mp3\" length=\"5\" type=\"audio/mpeg\"/></item>"));
                FeedViewerForm form = Open(file.LocalPath);
                Ui.Field<RssArticleList>(form, "articleList").SelectedIndex = 0;
                RssEnclosureList enclosures = Ui.Field<RssEnclosureList>(form, "enclosureList");
                // The add entry is clicked only after the context menu has opened and set which
                // entries apply.
                OpenContextMenu(enclosures);
                // The dialog takes the web folder and the file name separately; the stored URL
                // joins them, as the assertion further down shows.
                Ui.Answer<EnclosureForm>(delegate (EnclosureForm dialog)
                {
                    dialog.WebPath.Text = "http://x.example/media/";
                    dialog.Filename.Text = "new.mp3";
                    dialog.MimeType.Text = "audio/mpeg";
                    dialog.Sizebytes.Text = "20";
                    dialog.AcceptButton.PerformClick();
                });
                Ui.Field<ToolStripMenuItem>(enclosures, "addEnclosure").PerformClick();
                enclosures.SelectedIndex = 0;
                OpenContextMenu(enclosures);
                // Removal asks for confirmation; answering Yes removes the enclosure at index 0,
                // the old one, leaving only the new one.
                Ui.Answer<Form>(delegate (Form question) { question.DialogResult = DialogResult.Yes; });
                Ui.Field<ToolStripMenuItem>(enclosures, "removeEnclosure").PerformClick();

                // An edit with a size that is no number is refused and keeps the enclosure.
                enclosures.SelectedIndex = 0;
                Ui.Answer<EnclosureForm>(delegate (EnclosureForm dialog)
                {
                    dialog.Sizebytes.Text = "twenty";
                    dialog.AcceptButton.PerformClick();
                });
                // OnDoubleClick is protected, so reflection invokes it; the edit it opens refuses
                // the non-numeric size, and that error surfaces wrapped in
                // TargetInvocationException.
                MethodInfo doubleClick = typeof(Control).GetMethod("OnDoubleClick", BindingFlags.Instance | BindingFlags.NonPublic);
                Assert.Throws<TargetInvocationException>(() => doubleClick.Invoke(enclosures, new object[] { EventArgs.Empty }));
                // The refused edit leaves the article list's registration status at NotChecked.
                Assert.Equal(REGISTRATION_STATUS.NotChecked, Ui.Field<RssArticleList>(form, "articleList").RegistrationStatus);

                INewsArticle article = (INewsArticle)enclosures.Article;
                Assert.Equal("http://x.example/media/new.mp3", article.Enclosures.Single().URL.ToString());
                Ui.Field<Button>(form, "save").PerformClick();
                string saved = File.ReadAllText(file.LocalPath);
                // The saved enclosure writes url, type and length in that order, with the size
                // taken from the dialog.
                Assert.Contains("url=\"http://x.example/media/new.mp3\" type=\"audio/mpeg\" length=\"20\"", saved);
                Assert.DoesNotContain("old.mp3", saved);
                form.Hide();
            });
        }
    }
}
