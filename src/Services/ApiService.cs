/*
 * Wraps one shared HttpClient for the feed REST API at AuthenticationService.ApiPath. It turns
 * OutgoingFeed objects into JSON ApiFeed records for create, update and delete, and turns the
 * server's feed list back into OutgoingFeed objects by parsing each stored Atom document. Every
 * public call except CheckAuthenticated first asks the authentication service to verify sign-in,
 * and returns quietly (or with an empty list) when that fails. OnLoggedIn or CheckAuthenticated
 * sets the bearer header on the shared client, and a failed check clears it, so later requests
 * carry the last accepted token.
 */
using System.Net.Http.Headers;
using Newtonsoft.Json;
using Porifera.Api;
using System.Net.Http;
using System;
using System.Threading.Tasks;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using System.Xml.Linq;
using Godot;

namespace Porifera.Services
{
	public class ApiService
	{
		/// <summary>
		/// Shared by all requests, so its default headers, including Authorization, apply to every
		/// call made through it.
		/// </summary>
		private readonly HttpClient httpClient;
		/// <summary>
		/// Set once a token has been accepted, either by a successful probe or by a login event, so
		/// that CheckAuthenticated can skip the network round trip.
		/// </summary>
		private bool serverContacted;

		public ApiService()
		{
			this.httpClient = new HttpClient();

			this.httpClient.BaseAddress = new Uri(AuthenticationService.ApiPath);
			this.httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
			this.httpClient.DefaultRequestHeaders.Add("X-Requested-With", "XMLHttpRequest");

			// The authentication service must already exist on ServiceManager.Current when this
			// object is constructed, because the login handler is attached here.
			ServiceManager.Current.AuthenticationService.LoggedIn += OnLoggedIn;
		}

		public async Task CreateFeed(OutgoingFeed feed)
		{
			if (!(await ServiceManager.Current.AuthenticationService.VerifySignedIn()))
			{
				return;
			}

			// Make sure feed is encode beforehand so deprecated URLs are converted to the new format
			FeedEncoder.Encode(feed);

			var apiFeedObject = new ApiFeed
			{
				FeedId = feed.FeedId,
				Content = FeedEncoder.Encode(feed),
				OwnerId = ServiceManager.Current.AuthenticationService.UserId,
				Title = feed.Title
			};

			var content = new StringContent(JsonConvert.SerializeObject(apiFeedObject), Encoding.UTF8, "application/json");
			// The response is only logged, and the caller gets no status back.
			var result = await this.httpClient.PostAsync("Feed", content);

			var json = await result.Content.ReadAsStringAsync();

			GD.Print($"Create feed {feed.Title} - {feed.FeedId}: {json}");
		}

		public async Task UpdateFeed(OutgoingFeed feed)
		{
			if (!(await ServiceManager.Current.AuthenticationService.VerifySignedIn()))
			{
				return;
			}

			var apiFeedObject = new ApiFeed
			{
				FeedId = feed.FeedId,
				Content = FeedEncoder.Encode(feed),
				OwnerId = ServiceManager.Current.AuthenticationService.UserId,
				Title = feed.Title
			};

			var content = new StringContent(JsonConvert.SerializeObject(apiFeedObject), Encoding.UTF8, "application/json");
			var result = await this.httpClient.PutAsync($"Feed/{feed.FeedId}", content);

			var json = await result.Content.ReadAsStringAsync();

			if (result.IsSuccessStatusCode)
			{
				GD.Print($"Update feed {feed.Title} - {feed.FeedId}: {json}");
			}
			else
			{
				GD.Print($"Update feed failed {feed.Title} - {feed.FeedId}: {json} - {result.StatusCode}, {result.ReasonPhrase}");
			}
		}

		public async Task<bool> CheckAuthenticated(string token)
		{
			// After a login event or an earlier successful probe, this returns without making any
			// request.
			if (this.serverContacted && ServiceManager.Current.AuthenticationService.IsLoggedIn)
			{
				return true;
			}

			if(this.httpClient.DefaultRequestHeaders.Authorization == null)
			{
				// The header is filled from the persisted token only when none is set, so a header
				// set by OnLoggedIn is kept.
				this.httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", ServiceManager.Current.PersistenceService.AuthToken);
			}

			// The feed list endpoint serves as a probe: a 2xx status plus a body that deserializes
			// to a non-null list means the token works.
			var result = await this.httpClient.GetAsync("Feed/MyFeeds");

			var json = await result.Content.ReadAsStringAsync();

			List<ApiFeed> feeds = null;

			try
			{
				feeds = JsonConvert.DeserializeObject<List<ApiFeed>>(json);
			}
			catch 
			{
				// Nothing to do, no auth
			}

			if (result.IsSuccessStatusCode && feeds != null)
			{
				this.serverContacted = true;
				return true;
			}
			else
			{
				// Clearing the header makes the next check reload the persisted token instead of
				// reusing the one the server rejected.
				this.httpClient.DefaultRequestHeaders.Authorization = null;
				return false;
			}
		}

		public async Task<List<OutgoingFeed>> GetMyFeeds()
		{
			if (!(await ServiceManager.Current.AuthenticationService.VerifySignedIn()))
			{
				return new List<OutgoingFeed>();
			}

			var result = await this.httpClient.GetAsync("Feed/MyFeeds");

			var json = await result.Content.ReadAsStringAsync();

			// An empty or "null" body yields an empty list here, so the loop below simply does
			// nothing.
			var feeds = JsonConvert.DeserializeObject<List<ApiFeed>>(json)?? new List<ApiFeed>();

			var parser = new FeedParser();

			var outgoingFeeds = new List<OutgoingFeed>();
			foreach (var feed in feeds)
			{
				// Each stored Content string is parsed as XML and read as Atom, and any exception
				// from parsing propagates to the caller.
				var items = parser.ParseAtom(XDocument.Parse(feed.Content)).ToList();
				var outGoing = new OutgoingFeed(feed.FeedId, AuthenticationService.FeedBaseUri + feed.FeedId.ToString(), feed.Title, "", TimeSpan.FromDays(7));
				outGoing.AddItems(items);

				outgoingFeeds.Add(outGoing);
			}

			return outgoingFeeds;
		}

		public async Task DeleteFeed(Guid feedId)
		{
			if (!(await ServiceManager.Current.AuthenticationService.VerifySignedIn()))
			{
				return;
			}

			var result = await this.httpClient.DeleteAsync($"Feed/{feedId}");
			// The outcome is only logged, and callers receive no result.
			GD.Print($"Deleting feed {result.StatusCode} - {result.ReasonPhrase}");
		}

		private void OnLoggedIn()
		{
			this.httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", ServiceManager.Current.AuthenticationService.Token);
			// Marking the server as contacted lets CheckAuthenticated short-circuit while the user
			// stays logged in.
			this.serverContacted = true;
		}
	}
}
