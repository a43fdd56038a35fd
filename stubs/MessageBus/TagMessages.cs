// Stand-in for the tag service's message library: the tag objects and the messages that TagTool and the stub tag service exchange.
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects;

namespace NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects
{
    public enum DataType
    {
        None,
        Double,
        Int,
        String,
        Boolean,
        UInt64,
        DateTime
    }

    public enum RetentionType
    {
        None,
        Duration,
        Count,
        Permanent
    }

    public class Tag
    {
        public string Path { get; set; }

        public DataType Type { get; set; }

        public List<string> Keywords { get; set; }

        public Dictionary<string, string> Properties { get; set; }

        public bool CollectAggregates { get; set; }

        public string Workspace { get; set; }
    }

    public class TypedValue
    {
        public DataType Type { get; set; }

        public string Value { get; set; }
    }

    public class TimestampedValue
    {
        public DateTime Timestamp { get; set; }

        public TypedValue Value { get; set; }
    }

    public class Update
    {
        public string Path { get; set; }

        public string Workspace { get; set; }

        public List<TimestampedValue> Updates { get; set; }
    }

    /// <summary>
    /// Avg, Min and Max are for numeric tags: NaN and null for the others
    /// </summary>
    public class Aggregates
    {
        [JsonNumberHandling(JsonNumberHandling.AllowNamedFloatingPointLiterals)]
        public double Avg { get; set; } = double.NaN;

        public string Min { get; set; }

        public string Max { get; set; }

        public int Count { get; set; }
    }

    public class CurrentValue
    {
        public string Path { get; set; }

        public TimestampedValue Current { get; set; }

        public Aggregates Aggregates { get; set; }
    }

    public class TimeSeriesValue
    {
        public string Path { get; set; }

        public TimestampedValue Value { get; set; }
    }
}

namespace NationalInstruments.Skyline.SkylineMessageLibrary.TagInfoMessages
{
    public class TagInfoCreateTagRoutedMessage : RoutedMessage
    {
        public TagInfoCreateTagRoutedMessage(Tag tag)
        {
            Tag = tag;
        }

        public Tag Tag { get; }
    }

    /// <summary>
    /// the tags whose path matches any of the patterns ('*' matching any run of characters)
    /// and that have every property value and keyword given
    /// </summary>
    public class TagInfoQueryTagsRequest : RequestMessage
    {
        public TagInfoQueryTagsRequest(List<string> paths, Dictionary<string, string> properties, List<string> keywords, int skip, int take, bool countOnly, string workspace)
        {
            Paths = paths;
            Properties = properties;
            Keywords = keywords;
            Skip = skip;
            Take = take;
            CountOnly = countOnly;
            Workspace = workspace;
        }

        public List<string> Paths { get; }

        public Dictionary<string, string> Properties { get; }

        public List<string> Keywords { get; }

        public int Skip { get; }

        public int Take { get; }

        public bool CountOnly { get; }
    }

    public class TagInfoQueryTagsResponse
    {
        public int TotalCount { get; set; }

        public List<Tag> Tags { get; set; }
    }

    public class TagInfoDeleteTagsRoutedMessage : RoutedMessage
    {
        public TagInfoDeleteTagsRoutedMessage(List<string> paths, string workspace)
        {
            Paths = paths;
            Workspace = workspace;
        }

        public List<string> Paths { get; }
    }

    public static class TagInfoResponses
    {
        public static TagInfoQueryTagsResponse ToTagInfoQueryTagsResponse(this GenericResponse response)
        {
            return JsonSerializer.Deserialize<TagInfoQueryTagsResponse>(response.Body);
        }
    }
}

namespace NationalInstruments.Skyline.SkylineMessageLibrary.TagIngestionMessages
{
    public class TagUpdateValuesRoutedMessage : RoutedMessage
    {
        public TagUpdateValuesRoutedMessage(List<Update> updates)
        {
            Updates = updates;
        }

        public List<Update> Updates { get; }
    }
}

namespace NationalInstruments.Skyline.SkylineMessageLibrary.TagCurrentValueMessages
{
    public class TagCvQueryCurrentValuesByPathRequest : RequestMessage
    {
        public TagCvQueryCurrentValuesByPathRequest(List<string> paths, bool includeAggregates, string workspace)
        {
            Paths = paths;
            IncludeAggregates = includeAggregates;
            Workspace = workspace;
        }

        public List<string> Paths { get; }

        public bool IncludeAggregates { get; }
    }

    public class TagCvQueryCurrentValuesByPathResponse
    {
        public List<CurrentValue> Values { get; set; }
    }

    /// <summary>
    /// the values kept by the tags whose path matches any of the patterns, in path then time order
    /// </summary>
    public class TagCvQueryTimeSeriesRequest : RequestMessage
    {
        public TagCvQueryTimeSeriesRequest(List<string> paths, int skip, int take, string workspace)
        {
            Paths = paths;
            Skip = skip;
            Take = take;
            Workspace = workspace;
        }

        public List<string> Paths { get; }

        public int Skip { get; }

        public int Take { get; }
    }

    public class TagCvQueryTimeSeriesResponse
    {
        public List<TimeSeriesValue> Values { get; set; }
    }

    public class TagCvResetAggregatesRoutedMessage : RoutedMessage
    {
        public TagCvResetAggregatesRoutedMessage(List<string> paths, string workspace)
        {
            Paths = paths;
            Workspace = workspace;
        }

        public List<string> Paths { get; }
    }

    public static class TagCvResponses
    {
        public static TagCvQueryCurrentValuesByPathResponse ToTagCvQueryCurrentValuesByPathResponse(this GenericResponse response)
        {
            return JsonSerializer.Deserialize<TagCvQueryCurrentValuesByPathResponse>(response.Body);
        }

        public static TagCvQueryTimeSeriesResponse ToTagCvQueryTimeSeriesResponse(this GenericResponse response)
        {
            return JsonSerializer.Deserialize<TagCvQueryTimeSeriesResponse>(response.Body);
        }
    }
}
