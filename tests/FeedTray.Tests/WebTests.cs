/*
 * Fetches feeds over http, where requests go through the proxy that Ui sets up at start. Most
 * tests reuse LibraryTests.Retrieved and then check the parsed result, an error, registration
 * limits, skipped re-entrant retrieves, wfw comments and the version check. Each test waits by
 * pumping the UI thread until an event or status shows the work is done.
 */
using System;
using System.Linq;
using System.Net;
using Calritia.RSS;
using Xunit;

namespace FeedTray.Tests
{
    /// <summary>
    /// Downloads over http, answered by the web stand-in.
    /// </summary>
    public class WebTests
    {
        [Fact]
        public void FeedIsRetrievedOverHttp()
        {
            Ui.Run(delegate
            {
                INewsFeed feed = LibraryTests.Retrieved(new Uri("http://www.samples.example/atom.xml"));

                Assert.Equal(WEB_STATUS.Retrieved, feed.WebStatus);
                Assert.Equal("Sample Atom Feed", feed.Title);
                Assert.Equal("Second Atom entry", feed.Articles[1].Title);
            });
        }

        [Fact]
        public void FeedThatIsNotServedEndsInError()
        {
            Ui.Run(delegate
            {
                // This address is not served, so the feed ends in Error with no articles.
                INewsFeed feed = LibraryTests.Retrieved(new Uri("http://www.samples.example/missing.xml"));

                Assert.Equal(WEB_STATUS.Error, feed.WebStatus);
                Assert.Empty(feed.Articles);
            });
        }

        [Fact]
        public void RefusedDownloadKeepsTenArticlesAndTheNoticeWhileAFileFeedKeepsAll()
        {
            Ui.Run(delegate
            {
                Uri url = new Uri("http://www.samples.example/science.xml");
                INewsFeed served = NewsFeeds.NewsFeed(url);
                // Passing an e-mail address makes this a registered retrieve; the served answer is
                // expected to refuse registration.
                served.Retrieve("reader@samples.example");
                // Both conditions are awaited because the download and the registration result are
                // reported separately.
                Ui.WaitFor(() => served.WebStatus == WEB_STATUS.Retrieved && served.RegistrationStatus == REGISTRATION_STATUS.NotRegistered);
                Assert.Equal(11, served.Articles.Count);
                // The eleventh article is the notice whose title begins "Only 10 articles", added
                // after the ten kept articles.
                Assert.StartsWith("Only 10 articles", served.Articles[10].Title);

                // WebClient uses WebRequest.DefaultWebProxy, so the same served content is saved
                // into a local file.
                INewsFeed file = NewsFeeds.NewsFeed(Ui.FeedFile(new WebClient().DownloadString(url)));
                file.Retrieve("reader@samples.example");
                Ui.WaitFor(() => file.WebStatus == WEB_STATUS.Retrieved);
                Assert.Equal(REGISTRATION_STATUS.Registered, file.RegistrationStatus);
                // From a file the same content is Registered and keeps all 12 articles, with no
                // notice added.
                Assert.Equal(12, file.Articles.Count);
            });
        }

        [Fact]
        public void RetrieveWhileAFeedIsBeingReadIsSkipped()
        {
            Ui.Run(delegate
            {
                INewsFeed feed = LibraryTests.Retrieved(new Uri("http://www.samples.example/science.xml"));
                int retrieved = 0;
                EventHandler again = delegate
                {
                    // Calling Retrieve again while the feed is Processing must be skipped, not
                    // start a second download.
                    if (feed.WebStatus == WEB_STATUS.Processing)
                        feed.Retrieve();
                };
                EventHandler done = delegate { retrieved++; };
                feed.StatusChanged += again;
                feed.ObjectRetrieved += done;
                feed.Retrieve();
                Ui.WaitFor(() => retrieved > 0);
                // Extra pumping lets any second ObjectRetrieved arrive before the count is
                // checked.
                Ui.Pump(300);
                // The handlers are removed before the checks so they cannot fire again.
                feed.StatusChanged -= again;
                feed.ObjectRetrieved -= done;

                Assert.Equal(1, retrieved);
                // The re-entrant calls leave the article count where one download put it: 11.
                Assert.Equal(11, feed.Articles.Count);
            });
        }

        [Fact]
        public void CommentMadeOnAnArticleComesBackWithItsComments()
        {
            Ui.Run(delegate
            {
                INewsArticle article = LibraryTests.Retrieved(new Uri("http://www.samples.example/science.xml"))["science-1"];
                int arrived = 0;
                article.wfwCommentsChanged += delegate { arrived++; };

                article.MakeWfwComment("Made in a café", "tester@samples.example");
                // Another test's load of these comments may still be under way, so this loads
                // them again until the new comment is there.
                Ui.WaitFor(delegate
                {
                    // Each poll asks for the comments again, and the loop ends only once the new
                    // comment is among them.
                    article.RefreshWfwComments();
                    return arrived > 0 && article.wfwComments.Any(c => c.Description == "Made in a café");
                });

                // This comment is already on the server, so the reloaded list holds the old
                // comments as well.
                Assert.Contains(article.wfwComments, c => c.Description == "Which rocket was it?");
                // The new comment is expected last, after the existing ones.
                COMMENT made = article.wfwComments.Last();
                Assert.Equal("Made in a café", made.Description);
                Assert.Equal("tester@samples.example", made.Author);
                // The comment is expected to carry the title of the article it was made on.
                Assert.Equal("Science story 1", made.Title);
            });
        }

        [Fact]
        public void VersionCheckerReadsTheServedVersionFeed()
        {
            Ui.Run(delegate
            {
                VersionChecker checker = VersionChecker.Get(new Uri("http://www.fabrikam.example/fabrikamVersions.xml"));
                VersionInfo info = VersionInfo.Empty;
                checker.Version_Checked += delegate { info = checker["FeedTray"]; };
                checker.Check();
                Ui.WaitFor(() => !info.IsEmpty());

                // The served version feed is expected to give version 2.0 with two features.
                Assert.Equal(new Version(2, 0), info.LatestVersion);
                Assert.Equal(2, info.Features.Length);
            });
        }
    }
}
