/*
 * Builds the RSS feed address of a Twitter user's timeline from the username and passes it, with
 * the sort direction, to RSS to fetch either one message by index or all of them.
 */
using System;

namespace TALBEREL
{
    public class Twitter
    {
        protected internal Twitter()
        {
        }

        public static Classes.RSSMessage GetTwitterMessage(string twitterUsername, RSS.SortDirectionEnum sortDirection, int storyIndex)
        {
            string url = String.Format("http://twitter.com/statuses/user_timeline/{0}.rss", twitterUsername);
            return RSS.GetRSSMessage(url, sortDirection, storyIndex);
        }

        public static Classes.RSSMessage[] GetTwitterMessages(string twitterUsername, RSS.SortDirectionEnum sortDirection)
        {
            string url = String.Format("http://twitter.com/statuses/user_timeline/{0}.rss", twitterUsername);
            return RSS.GetRSSMessages(url, sortDirection);
        }
    }
}
