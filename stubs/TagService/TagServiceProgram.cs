// Stand-in for the tag service: answers TagTool's messages on the broker, keeping its tags in memory while it runs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagCurrentValueMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagIngestionMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagInfoMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;

namespace NationalInstruments.Skyline.TagService
{
    public static class TagServiceProgram
    {
        // by path, in path order
        static readonly SortedDictionary<string, StoredTag> Tags = new SortedDictionary<string, StoredTag>(StringComparer.Ordinal);

        public static void Main()
        {
            using (var connectionManager = new AmqpConnectionManager(new AmqpConfiguration(), "TagService"))
            using (var channel = connectionManager.Connection.CreateModel())
            {
                channel.QueueDeclare(MessageService.TagServiceQueue, false, false, false, null);
                var consumer = new EventingBasicConsumer(channel);
                consumer.Received += (sender, delivery) =>
                {
                    var reply = new GenericResponse();
                    try
                    {
                        reply.Body = Answer(delivery.BasicProperties.Type, Encoding.UTF8.GetString(delivery.Body.Span));
                    }
                    catch (Exception e)
                    {
                        reply.HasError = true;
                        reply.Error = e.Message;
                    }

                    var properties = channel.CreateBasicProperties();
                    properties.CorrelationId = delivery.BasicProperties.CorrelationId;
                    channel.BasicPublish(string.Empty, delivery.BasicProperties.ReplyTo, properties, JsonSerializer.SerializeToUtf8Bytes(reply));
                };
                channel.BasicConsume(MessageService.TagServiceQueue, true, consumer);
                Console.WriteLine("TagService ready");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        /// <summary>
        /// the response to a message as JSON, null for a routed message
        /// </summary>
        static string Answer(string messageType, string json)
        {
            switch (messageType)
            {
                case nameof(TagInfoCreateTagRoutedMessage):
                    var tag = JsonSerializer.Deserialize<TagInfoCreateTagRoutedMessage>(json).Tag;
                    Tags[tag.Path] = new StoredTag(tag);
                    return null;
                case nameof(TagInfoQueryTagsRequest):
                    var query = JsonSerializer.Deserialize<TagInfoQueryTagsRequest>(json);
                    var tags = (from t in Matching(query.Paths)
                                where query.Properties == null || query.Properties.All(p => t.Tag.Properties != null && t.Tag.Properties.TryGetValue(p.Key, out var v) && v == p.Value)
                                where query.Keywords == null || query.Keywords.All(k => t.Tag.Keywords != null && t.Tag.Keywords.Contains(k))
                                select t.Tag).ToList();
                    return JsonSerializer.Serialize(new TagInfoQueryTagsResponse
                    {
                        TotalCount = tags.Count,
                        Tags = query.CountOnly ? new List<Tag>() : Page(tags, query.Skip, query.Take)
                    });
                case nameof(TagInfoDeleteTagsRoutedMessage):
                    foreach (var deleted in Matching(JsonSerializer.Deserialize<TagInfoDeleteTagsRoutedMessage>(json).Paths).ToList())
                    {
                        Tags.Remove(deleted.Tag.Path);
                    }

                    return null;
                case nameof(TagUpdateValuesRoutedMessage):
                    foreach (var update in JsonSerializer.Deserialize<TagUpdateValuesRoutedMessage>(json).Updates)
                    {
                        if (Tags.TryGetValue(update.Path, out var stored) == false)
                        {
                            throw new InvalidOperationException("No tag at path " + update.Path);
                        }

                        var wrong = update.Updates.FirstOrDefault(u => u.Value.Type != stored.Tag.Type);
                        if (wrong != null)
                        {
                            throw new InvalidOperationException(string.Format("A {0} value can't be written to {1}, a {2} tag", wrong.Value.Type, update.Path, stored.Tag.Type));
                        }

                        update.Updates.ForEach(stored.Add);
                    }

                    return null;
                case nameof(TagCvQueryCurrentValuesByPathRequest):
                    var request = JsonSerializer.Deserialize<TagCvQueryCurrentValuesByPathRequest>(json);
                    return JsonSerializer.Serialize(new TagCvQueryCurrentValuesByPathResponse
                    {
                        Values = (from path in request.Paths
                                  let stored = Tags.GetValueOrDefault(path)
                                  where stored != null
                                  select new CurrentValue { Path = path, Current = stored.Current, Aggregates = request.IncludeAggregates ? stored.Aggregates : null }).ToList()
                    });
                case nameof(TagCvQueryTimeSeriesRequest):
                    var history = JsonSerializer.Deserialize<TagCvQueryTimeSeriesRequest>(json);
                    var values = from t in Matching(history.Paths)
                                 from v in t.History
                                 select new TimeSeriesValue { Path = t.Tag.Path, Value = v };
                    return JsonSerializer.Serialize(new TagCvQueryTimeSeriesResponse { Values = Page(values, history.Skip, history.Take) });
                case nameof(TagCvResetAggregatesRoutedMessage):
                    foreach (var reset in Matching(JsonSerializer.Deserialize<TagCvResetAggregatesRoutedMessage>(json).Paths))
                    {
                        reset.ResetAggregates();
                    }

                    return null;
                default:
                    throw new NotSupportedException("Unknown message type: " + messageType);
            }
        }

        /// <summary>
        /// the tags whose path matches any of the patterns, '*' matching any run of characters
        /// </summary>
        static IEnumerable<StoredTag> Matching(List<string> patterns)
        {
            var expressions = patterns.Select(p => new Regex("^" + Regex.Escape(p).Replace("\\*", ".*") + "$")).ToList();
            return from t in Tags.Values where expressions.Any(e => e.IsMatch(t.Tag.Path)) select t;
        }

        /// <summary>
        /// take 0 means all
        /// </summary>
        static List<T> Page<T>(IEnumerable<T> items, int skip, int take)
        {
            return items.Skip(skip).Take(take == 0 ? int.MaxValue : take).ToList();
        }

        class StoredTag
        {
            double _sum;
            double _min;
            double _max;

            public StoredTag(Tag tag)
            {
                Tag = tag;
                ResetAggregates();
            }

            public Tag Tag { get; }

            public TimestampedValue Current { get; private set; }

            // kept unless the tag's retention is None
            public List<TimestampedValue> History { get; } = new List<TimestampedValue>();

            // null unless the tag collects aggregates
            public Aggregates Aggregates { get; private set; }

            public void Add(TimestampedValue value)
            {
                Current = value;
                if (Tag.Properties != null && Tag.Properties.TryGetValue("nitagRetention", out var retention) && retention != nameof(RetentionType.None))
                {
                    History.Add(value);
                }

                if (Aggregates == null)
                {
                    return;
                }

                Aggregates.Count++;
                double number;
                if (Tag.Type != DataType.Double && Tag.Type != DataType.Int && Tag.Type != DataType.UInt64
                    || double.TryParse(value.Value.Value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out number) == false)
                {
                    return;
                }

                if (Aggregates.Min == null || number < _min)
                {
                    _min = number;
                    Aggregates.Min = value.Value.Value;
                }

                if (Aggregates.Max == null || number > _max)
                {
                    _max = number;
                    Aggregates.Max = value.Value.Value;
                }

                _sum += number;
                Aggregates.Avg = _sum / Aggregates.Count;
            }

            public void ResetAggregates()
            {
                _sum = 0;
                Aggregates = Tag.CollectAggregates ? new Aggregates() : null;
            }
        }
    }
}
