/*
 * Hides or highlights feed items depending on whether they match a filter query, and is stored as
 * JSON. Matching uses either a regular expression or a comma-separated list of terms. Terms are
 * compared without regard to case and combined with AND or OR. The item title is always searched,
 * and the content is searched too unless IgnoreContent is set. Not inverts the result. With
 * UseColor, matching items get the filter's color, and otherwise they are removed. Equality and
 * hashing go by Id alone.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using Newtonsoft.Json;
using System.Text.RegularExpressions;
using Godot;

namespace Porifera.Filters
{
    public class Filter
    {
        [JsonProperty]
        public Guid Id { get; private set; }
        [JsonProperty]
        public string Name { get; set; }
        [JsonProperty]
        public List<string> Feeds { get; set; }
        [JsonProperty]
        public bool UseColor { get; set; }
        [JsonProperty]
        public bool UseRegex { get; set; }
        [JsonProperty]
        public bool And { get; set; }
        [JsonProperty]
        public bool Not { get; set; }
        [JsonProperty]
        public bool IgnoreContent { get; set; }
        [JsonProperty]
        public string FilterQuery { get; set; }
        [JsonProperty]
        public Color Color { get; set; }

        public Filter(Guid id = default)
        {
            // An empty Guid means no id was given, so a new one is made; any other id is kept as
            // passed.
            Id = id == default ? Guid.NewGuid() : id;
        }

        public bool Equals(Filter other)
        {
            return other != null && other.Id == Id;
        }
        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }

        public List<ItemData> ApplyTo(List<ItemData> items)
        {
            // The single-item overload returns null for items it removes, and those nulls are
            // dropped here.
            return items.Select(ApplyTo).Where(i => i != null).ToList();
        }

        public ItemData ApplyTo(ItemData itemData)
        {
            bool match = false;
            if (UseRegex)
            {
                // Without options the pattern is case-sensitive, unlike the term matching below; a
                // null Content is searched as an empty string.
                Regex regex = new Regex(FilterQuery);

                match = regex.IsMatch(itemData.Title);

                if (!IgnoreContent)
                {
                    match |= regex.IsMatch(itemData.Content ?? "");
                }
            }
            else
            {
                string[] filters = FilterQuery.Split(",");

                // AND starts true so any missing term can clear it, and OR starts false so any
                // found term sets it. For "cat, dog" with And on a title holding only "cat", the
                // result goes true and then false.
                match = And;
                foreach (string filter in filters)
                {
                    var f = filter.Trim();
                    if (And)
                    {
                        bool itemMatches = itemData.Title.Contains(f, StringComparison.OrdinalIgnoreCase) || (!IgnoreContent && itemData.Content?.Contains(f, StringComparison.OrdinalIgnoreCase) == true);
                        match &= itemMatches;
                    }
                    else
                    {
                        // Once match is true, !match short-circuits, so the remaining terms are
                        // not searched.
                        match |= (!match && (itemData.Title.Contains(f, StringComparison.OrdinalIgnoreCase) || (!IgnoreContent && itemData.Content?.Contains(f, StringComparison.OrdinalIgnoreCase) == true)));
                    }
                }
            }
            match = Not ? !match : match;
            if (UseColor)
            {
                // Every item is kept, and a non-match gets a null color, which clears any earlier
                // highlight.
                itemData.HighlightColor = match ? Color : null;
                return itemData;
            }
            else
            {
                // Without color, a match removes the item.
                return match ? null : itemData;
            }
        }
    }
}
