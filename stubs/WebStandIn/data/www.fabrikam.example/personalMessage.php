<?xml version="1.0"?>
<rss version="2.0">
  <channel>
    <title>Personal Messages</title>
    <item>
      <title>Welcome to FeedTray</title>
      <description>Thank you for trying FeedTray.</description>
      <guid>pm-1</guid>
    </item>
  </channel>
</rss>
