/*
 * Tests for the StarCommunity recipient source. Its recipients are community users whose per-site
 * boolean attribute "SyteRelUserSubscribed" is true, and each site has its own list, "All users on
 * " followed by the site name. Users subscribed on no site form a single "All users" list.
 * AddSiteWithUsers builds a fresh site with four users covering each case. Because the database is
 * shared between runs, the tests compare relative counts or the users they made.
 */
using System;
using System.Data.Common;
using System.IO;
using System.Linq;
using StarCommunity.Core;
using StarCommunity.Core.Modules.Attributes;
using StarCommunity.Core.Modules.Security;
using StarSuite.Core;
using StarSuite.Core.Data;
using SyteRel.Core;
using SyteRel.Sources.StarCommunity;
using Xunit;

namespace SyteRel.Tests
{
	public class StarCommunityTests
	{
		private static IRecipientSource Source
		{
			get { Host.Start(); return SyteRelModule.GetRecipientSource("StarCommunity"); }
		}

		private static User AddUser(string name, Site site, bool subscribed, string guid = null)
		{
			// A user is built from the default security's NewUser, given per-site attribute
			// values, and saved with UpdateUser.
			User user = (User)StarCommunitySystem.CurrentContext.DefaultSecurity.NewUser;
			user.GivenName = name;
			user.SurName = name + "son";
			// Unique adds a space and a GUID fragment, and the space becomes a dot so the address
			// stays valid.
			user.EMail = Host.Unique(name).Replace(' ', '.') + "@example.com";
			user.SetAttributeValue<bool>("SyteRelUserSubscribed", site, subscribed);
			if (guid != null)
				user.SetAttributeValue<string>("SyteRelUserGuid", site, guid);
			StarCommunitySystem.CurrentContext.DefaultSecurity.UpdateUser(user);
			return user;
		}

		/// <summary>
		/// A new site with Ann (given a guid) and Ben subscribed, Cid not, and Dan subscribed on no site.
		/// </summary>
		private static User[] AddSiteWithUsers(out RecipientContainer list, out Site site)
		{
			Host.Start();
			site = SiteHandler.AddSite(Host.Unique("community"));
			User[] users = { AddUser("Ann", site, true, Guid.NewGuid().ToString()), AddUser("Ben", site, true), AddUser("Cid", site, false), AddUser("Dan", null, true) };
			// The first container returned for a site is that site's own list.
			list = Source.GetRecipientContainers(site)[0];
			return users;
		}

		private static string[] Emails(RecipientContainer list)
		{
			return list.GetRecipients().Cast<Recipient>().Select(r => r.Email).ToArray();
		}

		[Fact]
		public void StartCreatesMissingAttributesOnce()
		{
			Assert.NotNull(Source);
			Assert.NotNull(SyteRelModule.GetRecipientSource("Standard"));
			// The test writes a fresh attribute name into this config file, builds the source
			// twice, and restores the file in finally. Exactly one attribute with that name must
			// exist afterwards, which shows that a second build creates no duplicate.
			string config = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"Torletia\SyteRel\SyteRelStarCommunitySource.config");
			string settings = File.ReadAllText(config);
			string name = Host.Unique("Subscribed").Replace(" ", "");
			try
			{
				File.WriteAllText(config, settings.Replace("SyteRelUserSubscribed", name));
				new StarCommunitySource();
				new StarCommunitySource();
			}
			finally
			{
				File.WriteAllText(config, settings);
			}
			string[] names = AttributeHandler.GetAttributes(typeof(IUser)).Cast<IAttribute>().Select(a => a.Name).ToArray();
			Assert.Single(names, n => n == name);
			Assert.Single(names, n => n == "SyteRelUserGuid");
			Assert.Contains("SyteRelUserSubscribed", names);
		}

		[Fact]
		public void ListsCountSubscribedUsers()
		{
			RecipientContainer list;
			Site site;
			// the row of a site that is gone comes first and is passed over
			DatabaseHandler.ExecuteNonQuery("spSyteRelAddStarCommunitySiteSource", 0, "SyteRelUserSubscribed");
			AddSiteWithUsers(out list, out site);
			DatabaseHandler.ExecuteNonQuery("spSyteRelRemoveStarCommunitySiteSource", 0, "SyteRelUserSubscribed");
			// The count is 2: Ann and Ben are subscribed on the site, Cid is not, and Dan is
			// subscribed on no site.
			Assert.Equal(new object[] { "All users on " + site.Name, 2, site.ID, Source }, new object[] { list.Name, list.NumOfRecipients, list.Site.ID, list.Source });

			// Single fails if the source returns more than one container that is not tied to a
			// site.
			RecipientContainer all = Source.GetRecipientContainers().Cast<RecipientContainer>().Single();
			Assert.Equal("All users", all.Name);
			Assert.Null(all.Site);
			AddUser("Eve", null, true);
			// The container is loaded again by ID. Adding Eve, who is subscribed on no site,
			// raises the count of the earlier snapshot by one.
			Assert.Equal(all.NumOfRecipients + 1, Source.GetRecipientContainer(all.ID).NumOfRecipients);
		}

		[Fact]
		public void RecipientsAreSubscribedUsersGivenGuids()
		{
			RecipientContainer list;
			Site site;
			User[] users = AddSiteWithUsers(out list, out site);
			Recipient[] recipients = list.GetRecipients().Cast<Recipient>().ToArray();

			// Recipients come back in the order the users were added, and Cid is left out.
			Assert.Equal(new[] { users[0].EMail, users[1].EMail }, recipients.Select(r => r.Email));
			Assert.Equal(users[0].GetAttributeValue<string>("SyteRelUserGuid", site), recipients[0].ID.ToString());
			Assert.Equal(users[1].GetAttributeValue<string>("SyteRelUserGuid", site), recipients[1].ID.ToString());
			// Only GivenName and SurName become recipient attributes, as "First name" and "Last
			// name".
			Assert.Equal(new[] { "First name=Ben", "Last name=Benson" }, recipients[1].Attributes.Cast<SyteRel.Core.Attribute>().Select(a => a.Name + "=" + a.Value));
			Recipient ben = Source.GetRecipient(recipients[1].ID);
			Assert.Equal(new object[] { users[1].EMail, list.ID, false }, new object[] { ben.Email, ben.ContainerId, ben.IsUnsubscribed });
			// An unknown GUID yields null rather than an exception.
			Assert.Null(Source.GetRecipient(Guid.NewGuid()));
		}

		[Fact]
		public void UnsubscribeClearsAndSetsFlag()
		{
			RecipientContainer list;
			Site site;
			User[] users = AddSiteWithUsers(out list, out site);
			// Index 1 is Ben, following the order checked in the test above.
			Recipient ben = list.GetRecipients()[1];

			// Unsubscribing sets the flag and removes Ben from both the list and its count.
			// Calling it again with false brings him back.
			Source.UnsubcribeRecipient(ben, true);
			Assert.True(Source.GetRecipient(ben.ID).IsUnsubscribed);
			Assert.Equal(new[] { users[0].EMail }, Emails(list));
			Assert.Equal(1, Source.GetRecipientContainer(list.ID).NumOfRecipients);
			Source.UnsubcribeRecipient(ben, false);
			Assert.False(Source.GetRecipient(ben.ID).IsUnsubscribed);
			Assert.Equal(2, Emails(list).Length);
		}

		[Fact]
		public void SiteRemovedTakesItsListAway()
		{
			RecipientContainer list;
			Site site;
			AddSiteWithUsers(out list, out site);
			SiteHandler.RemoveSite(site);
			using (DbDataReader reader = DatabaseHandler.GetReader("spSyteRelGetStarCommunitySites"))
				while (reader.Read())
					Assert.NotEqual(list.ID, reader.GetGuid(1));
			Assert.Empty(Source.GetRecipientContainers(site));
		}
	}
}
