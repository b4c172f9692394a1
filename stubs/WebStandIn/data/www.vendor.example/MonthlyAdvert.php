<?xml version="1.0"?>
<rss version="2.0">
  <channel>
    <title>Monthly Advert</title>
    <item>
      <title>Calritia Feed Readers</title>
      <author>sales@vendor.example</author>
      <link>http://www.vendor.example/readers.html</link>
      <description>Every feed on your desktop.</description>
      <category>Fixed</category>
    </item>
    <item>
      <title>Register FeedTray</title>
      <author>sales@vendor.example</author>
      <link>http://www.vendor.example/register.html</link>
      <description>Read every article of your feeds.</description>
      <category>Monthly</category>
    </item>
  </channel>
</rss>
