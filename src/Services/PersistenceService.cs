/*
 * Holds the user's feeds, filters, read marks, saved items and view settings, and persists them as
 * indented JSON in Godot's user data directory. Load deserializes the file, and Init then rebuilds
 * the incoming feed objects, since only their URLs are stored. Changes are announced through
 * FeedChanged and FeedListChanged, and changes to outgoing feeds are also pushed through
 * ApiService. Read marks are item hashes guarded by two locks, and Save can cull them down to the
 * items seen during this run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Godot;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Porifera.Filters;
using static Porifera.Services.UserNotificationService;

namespace Porifera.Services;

/// <summary>
/// Serialization is opt-in: only members marked JsonProperty are saved, so stillExistingItems,
/// incomingFeeds and the locks start fresh on each load.
/// </summary>
[JsonObject(MemberSerialization.OptIn)]

public class PersistenceService
{
    /// <summary>
    /// The bool is true for subscribed feeds and false for outgoing ones. feedId is the feed URL,
    /// the outgoing feed id, or "Saved" for the saved items list.
    /// </summary>
    public delegate void OnFeedChanged(bool incoming, string feedId);
    public delegate void OnFeedListChanged(bool incoming);
    public delegate void OnViewSettingsChanged();
    
    // Serialisable properties
    [JsonProperty]
    public bool MarkReadOnExpand { get; set; } = false;
    [JsonProperty]
    private DateTime lastSaved;
    [JsonProperty]
    private List<Filter> filters;
    /// <summary>
    /// Holds hashes of items marked read, not the items themselves, and is guarded by
    /// readItemsLock.
    /// </summary>
    [JsonProperty]
    private HashSet<string> readItems;
    // Presence of items in this list indicates that the user has subscribed
    [JsonProperty]
    private List<string> incomingFeedUrls;
    [JsonProperty]
    private List<OutgoingFeed> outgoingFeeds;
    [JsonProperty]
    private List<ItemData> savedItems;
    [JsonProperty]
    public bool StayOffline { get; set; }
    [JsonProperty]
    public bool OutGoingEditMode { get; set; } = true;
    [JsonProperty]
    public bool ShowDate { get; set; } = true;
    [JsonProperty]
    public bool ShowTime { get; set; } = true;
    [JsonProperty]
    public string DateFormat { get; set; } = "yyy-MM-dd";
    [JsonProperty]
    public string TimeFormat { get; set; } = "HH-mm";
    [JsonProperty]
    public double SubscriptionRefreshMinutes { get; set; } = 5;
    [JsonProperty]
    public string AuthToken { get; set; }
    
    // Internal use properties
    private readonly HashSet<string> stillExistingItems;
    /// <summary>
    /// This list is not saved; Init builds it from incomingFeedUrls after Load.
    /// </summary>
    private List<IncomingFeed> incomingFeeds;
    

    // Filesystem path to store persistent data
    private static string persistentDataPath = "user://PersistentData";
    /// <summary>
    /// existingItemsLock guards stillExistingItems and readItemsLock guards readItems. Code that
    /// holds both takes existingItemsLock first.
    /// </summary>
    private object existingItemsLock = new object();
    private object readItemsLock = new object();

    public event OnFeedChanged FeedChanged;
    public event OnFeedListChanged FeedListChanged;
    public event OnViewSettingsChanged ViewSettingsChanged;

    public PersistenceService()
    {
        readItems = new HashSet<string>();
        stillExistingItems = new HashSet<string>();
        incomingFeedUrls = new List<string>();
        outgoingFeeds = new();
        incomingFeeds = new();
        filters = new();
        savedItems = new();
    }
    /// <summary>
    /// Load the persistent data blob, stored in the users local data directory
    /// </summary>
    /// <returns>Instance loaded from disk</returns>
    public static PersistenceService Load()
    {
        var cmd = OS.GetCmdlineArgs();
        // With no file, a fresh instance with empty collections and default settings is returned.
        if (!Godot.FileAccess.FileExists(persistentDataPath))
        {
            return new PersistenceService();
        }

        using var file = Godot.FileAccess.Open(persistentDataPath, Godot.FileAccess.ModeFlags.Read);
        string data = file.GetAsText();
        List<string> errors = new();
        // Each JSON error is recorded and marked handled, so a partly damaged file still loads
        // what it can instead of throwing.
        JsonSerializerSettings settings = new()
        {
            Error = (_, arguments) =>
            {
                errors.Add(arguments.ErrorContext.Error.Message);
                arguments.ErrorContext.Handled = true;
            }
        };
        var o = JsonConvert.DeserializeObject<PersistenceService>(data, settings);
        if (errors.Any())
        {
            GD.Print("JSON errors on persistent storage load:\n " + String.Join("\n", errors));
        }
        // Deserialization gives null for input such as an empty file, in which case defaults are
        // used.
        if (o == null) o = new PersistenceService();
        o.Init();
        return o;
    }

    private void Init()
    {
        // CreateNewIncomingFeed checks and adds to incomingFeeds as it goes and skips a URL
        // already seen, so stored URLs [a, a, b] give two feeds, a and b. The URL list is copied
        // before enumeration.
        incomingFeeds = incomingFeedUrls.ToArray().Select(CreateNewIncomingFeed).Where(f=>f != null).ToList();
        if (filters == null) filters = new();
    }

    /// <summary>
    /// Save changes to the persistent data store
    /// </summary>
    /// <param name="cullMissingItems">If true, set the store to only include items seen on this run, eg on closing the program</param>
    public void Save(bool cullMissingItems)
    {
        // Culling replaces readItems with the hashes seen this run, so the read mark of an item no
        // longer shown is dropped from the saved file.
        if (cullMissingItems)
        {
            // Both locks, taken in the order CheckEachItem takes them; the copy keeps the two sets
            // apart, so each stays under its own lock.
            lock (existingItemsLock)
            lock (readItemsLock)
            {
                readItems = new HashSet<string>(stillExistingItems);
            }
        }

        lastSaved = DateTime.Now;
        string data = JsonConvert.SerializeObject(this, Formatting.Indented);

        File.WriteAllText(ProjectSettings.GlobalizePath(persistentDataPath), data);
    }

    public List<IncomingFeed> GetIncomingFeeds()
    {
        return new(incomingFeeds);
    }

    public void ExpireOutgoingFeeds()
    {
        // Force update if out of date
        foreach (var feed in outgoingFeeds.Where(feed => feed.CheckExpired()))
        {
            // The empty continuation leaves the upload unawaited, so this method returns before
            // any expired feed is sent.
            ServiceManager.Current.ApiService.UpdateFeed(feed).ContinueWith(t =>
            {
            });
            
        }
    }

    public IncomingFeed AddIncomingFeed(string url)
    {
        // A URL that is already subscribed returns null without raising an event.
        if (incomingFeedUrls.Contains(url)) return null;
        incomingFeedUrls.Add(url);
        var ret = CreateNewIncomingFeed(url);
        if (ret != null)
        {
            GD.Print("New feed added, updating interface");
            FeedListChanged?.Invoke(true);
        }
        return ret;
    }

    public IncomingFeed GetIncomingFeed(string url)
    {
        return incomingFeeds.FirstOrDefault(f => f.Url == url);
    }

    public void RemoveIncomingFeed(string url)
    {
        incomingFeedUrls.Remove(url);
        incomingFeeds.Remove(incomingFeeds.FirstOrDefault(f => f.Url == url));
        FeedListChanged?.Invoke(true);
    }

    public void UpdateIncomingFeeds()
    {
        // Update is called on every feed as the query is enumerated. Only feeds for which it
        // returns true get all filters reapplied, an event and a notification.
        foreach (var feed in incomingFeeds.Where(feed => feed.Update()))
        {
            foreach (var filter in filters)
            {
                feed.ApplyFilter(filter);
            }
            FeedChanged?.Invoke(true, feed.Url);
            ServiceManager.Current.UserNotificationService.Notify("Subscribed feed " + feed.Title + " updated from source", NotificationType.Info);
        }
    }

    public void MarkItemRead(ItemData data)
    {
        // The hash of link plus title is added to both sets, so an item marked read here also
        // survives a culling Save.
        string hash = Utils.GetDeterministicHash(data.Link + data.Title);
        lock (readItemsLock)
        {
            if (!readItems.Contains(hash))
            {
                readItems.Add(hash);
            }
        }
        lock (existingItemsLock)
        {
            if (!stillExistingItems.Contains(hash))
            {
                stillExistingItems.Add(hash);
            }
        }
    }

    /// <summary>
    /// Sets each control's read flag from readItems and records read items as still existing. The
    /// outer lock is held for the whole pass, and readItemsLock is taken inside it in the same
    /// order as in Save.
    /// </summary>
    public void CheckEachItem(IEnumerable<ItemControl> items)
    {
        lock (existingItemsLock)
        {
            foreach (var control in items)
            {
                var hash = control.Data.GetDeterministicHash();
                lock (readItemsLock) control.WasRead = readItems.Contains(hash);
                if (control.WasRead)
                {
                    stillExistingItems.Add(hash);
                }
            }
        }
    }

    /// <summary>
    /// Only adds new IncomingFeed structure if there is no matching one already in the collection
    /// </summary>
    /// <param name="url">URL of desired feed</param>
    /// <returns>The added IncomingFeed, or null if none added</returns>
    private IncomingFeed CreateNewIncomingFeed(string url)
    {
        IncomingFeed feed = new(url);
        // The feed is built before the duplicate check and is discarded if a feed with the same
        // URL is already present.
        if (incomingFeeds.Any(f => f.Url == feed.Url)) return null;
        
        incomingFeeds.Add(feed);
        return feed;
    }

    public IEnumerable<OutgoingFeed> GetOutgoingFeeds()
    {
        return outgoingFeeds;
    }

    public OutgoingFeed GetOutgoingFeed(string feedIdOrName)
    {
        // A string that parses as a non-empty GUID is tried as an id first. If it does not parse,
        // is Guid.Empty, or matches no feed id, the first feed with that title is returned.
        bool v = Guid.TryParse(feedIdOrName, out Guid id);
        
        if (v && id  != default(Guid))
        {
            var f = outgoingFeeds.FirstOrDefault(f => f.FeedId ==  id);
            if (f != null)
            {
                return f;
            }
        }
        
        return outgoingFeeds.FirstOrDefault(f => f.Title == feedIdOrName);
    }

    public void AddOutgoingFeed(OutgoingFeed newFeed)
    {
        outgoingFeeds.Add(newFeed);
        FeedListChanged?.Invoke(false);
    }

    public void RemoveOutGoingFeed(Guid feedId)
    {
        outgoingFeeds.Remove(outgoingFeeds.FirstOrDefault(f => f.FeedId == feedId));
    }

    public void SynchroniseOutgoing(IEnumerable<OutgoingFeed> feeds)
    {
        outgoingFeeds.Clear();
        outgoingFeeds.AddRange(feeds);
        FeedListChanged?.Invoke(false);
    }

    public List<MultiSelectorPanel.MultiSelectorItem> GetPublishOptions(ItemData data)
    {
        var hash = data.GetDeterministicHash();
        
        // Each outgoing feed becomes an option whose selected flag is true when that feed already
        // holds an item with the same hash.
        return outgoingFeeds.Select(feed =>
            new MultiSelectorPanel.MultiSelectorItem(feed.FeedId.ToString(), feed.Title, feed.Items.Any(i => i.GetDeterministicHash() == hash))).ToList();
    }
    
    /// <summary>
    /// Keys are outgoing feed ids as strings, and values give the wanted membership: true adds the
    /// item if it is absent, false removes it if it is present.
    /// </summary>
    public void SetPublishOptions(ItemData data,Godot.Collections.Dictionary<string,bool> options)
    {
        var hash = data.GetDeterministicHash();
        
        // An unknown feed id is skipped; the options for the other feeds are still applied.
        foreach (var option in options)
        {
            bool changed = false;
            var feed = outgoingFeeds.FirstOrDefault(f => f.FeedId.ToString() == option.Key);
            if (feed == null)
            {
                GD.Print("Failed to update feed, no feed found with name " + option.Key);
                continue;
            }
            var item = feed.Items.FirstOrDefault(i => i.GetDeterministicHash() == hash);
            if (item != null && !option.Value)
            {
                feed.RemoveItem(item);
                changed = true;
            }

            if (item == null && option.Value)
            {
                feed.AddItem(data);
                changed = true;
            }

            // Feeds whose membership already matches raise no event and send no upload.
            if (!changed)
            {
                continue;
            }
            FeedChanged?.Invoke(false, feed.FeedId.ToString());
            ServiceManager.Current.ApiService.UpdateFeed(feed).ContinueWith(t =>
            {
            });
        }
    }

    public void UpdateFeed(OutgoingFeed feed)
    {
        var existing = outgoingFeeds.FirstOrDefault(f => f.FeedId == feed.FeedId);
        if (existing != null)
        {
            // A feed with the same id is replaced in place and keeps its position; a new feed is
            // added and raises FeedListChanged instead.
            outgoingFeeds[outgoingFeeds.IndexOf(existing)] = feed;
            FeedChanged?.Invoke(false, feed.FeedId.ToString());
        }
        else
        {
            AddOutgoingFeed(feed);
        }
    }

    public List<Filter> GetFilters()
    {
        return filters;
    }
    public Filter GetFilters(string filterId)
    {
        return filters.FirstOrDefault(f => f.Id.ToString() == filterId);
    }

    /// <summary>
    /// Any filter with the same Id is removed and the new one is appended, then a change event is
    /// raised for each feed the new filter names.
    /// </summary>
    public void AddOrUpdateFilter(Filter filter)
    {
        var feeds = filter.Feeds;
        var existing = filters.FirstOrDefault(f => f.Id == filter.Id);
        if (existing != null)
        {
            filters.Remove(existing);
        }
        filters.Add(filter);
        foreach (var feed in feeds)
        {
            FeedChanged?.Invoke(true, feed);
        }
    }

    public void DeleteFilter(Filter filter)
    {
        var feeds = filter.Feeds;
        filters.Remove(filter);
        foreach (var feed in feeds)
        {
            FeedChanged?.Invoke(true, feed);
        }
    }

    public List<ItemData> GetSavedItems()
    {
        return new(savedItems);
    }

    public void SaveItem(ItemData data)
    {
        // Membership uses ItemData's equality, so adding a duplicate or deleting a missing item
        // changes nothing and raises no event.
        if (!savedItems.Contains(data))
        {
            savedItems.Add(data);
            FeedChanged?.Invoke(true, "Saved");
        }
    }

    public void DeleteSavedItem(ItemData data)
    {
        if (savedItems.Contains(data))
        {
            savedItems.Remove(data);
            FeedChanged?.Invoke(true, "Saved");
        }
    }

    public bool IsSaved(ItemData data)
    {
        return savedItems.Contains(data);
    }

    public void UpdateViews()
    {
        ViewSettingsChanged?.Invoke();
    }
}
