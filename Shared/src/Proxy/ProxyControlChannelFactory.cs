using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Communication;

namespace Shared.Proxy
{
    /// <summary>
    ///     The proxy client's gateway control channels: each JSON-RPC line goes through the Site's tunnel
    ///     (ProxyVpnDevice.SendToServer); the Site is the one the first message, 'open', names. Request ids are made
    ///     unique over the channels that share a tunnel, so each channel gets its own replies back.
    /// </summary>
    public class ProxyControlChannelFactory : ITextCommunicationFactory
    {
        private static long _lastId;
        private readonly ProxyVpnDevice _device;

        public ProxyControlChannelFactory(ProxyVpnDevice device)
        {
            _device = device;
        }

        public TextLineStreamToMessageCommunication Create()
        {
            return new TextLineStreamToMessageCommunication(new Channel(_device));
        }

        private class Channel : ICommunication
        {
            private readonly ProxyVpnDevice _device;
            private readonly BlockingCollection<byte[]> _received = new BlockingCollection<byte[]>();
            private readonly ConcurrentDictionary<long, JToken> _requestIds = new ConcurrentDictionary<long, JToken>();
            private readonly StringBuilder _line = new StringBuilder();
            private string _siteId;

            public Channel(ProxyVpnDevice device)
            {
                _device = device;
                _device.OnControlChannelMessageReceived += Received;
                _device.OnControlChannelErrorReceived += Failed;
            }

            public byte[] Read(int extraTimeout = 0)
            {
                try
                {
                    return _received.Take();
                }
                catch (InvalidOperationException)
                {
                    throw new IOException($"The tunnel of site '{_siteId}' is closed.");
                }
            }

            public void Send(byte[] data)
            {
                _line.Append(Encoding.UTF8.GetString(data));
                for (var end = _line.ToString().IndexOf('\n'); end >= 0; end = _line.ToString().IndexOf('\n'))
                {
                    var message = JObject.Parse(_line.ToString(0, end));
                    _line.Remove(0, end + 1);
                    _siteId = _siteId ?? (string)message["params"]?["siteId"] ?? throw new IOException("The control channel names no site.");
                    if (message["method"] != null && message["id"] != null)
                    {
                        var id = Interlocked.Increment(ref _lastId);
                        _requestIds[id] = message["id"];
                        message["id"] = id;
                    }

                    try
                    {
                        _device.SendToServer(new VpnDriverControlChannelMessageContract { SiteId = _siteId, Message = message });
                    }
                    catch (Exception e) when (e is InvalidOperationException || e is NullReferenceException || e is System.Collections.Generic.KeyNotFoundException)
                    {
                        throw new IOException($"Site '{_siteId}' has no tunnel: {e.Message}");
                    }
                }
            }

            public void Dispose()
            {
                _device.OnControlChannelMessageReceived -= Received;
                _device.OnControlChannelErrorReceived -= Failed;
                _received.CompleteAdding();
            }

            private void Received(string siteId, object json)
            {
                if (siteId != _siteId || !(json is JObject message))
                {
                    return;
                }

                // A reply is this channel's when it answers one of its requests
                if (message["method"] == null)
                {
                    if (message["id"]?.Type != JTokenType.Integer || !_requestIds.TryRemove((long)message["id"], out var id))
                    {
                        return;
                    }

                    message = (JObject)message.DeepClone(); // the other channels get the same message
                    message["id"] = id;
                }

                try
                {
                    _received.Add(Encoding.UTF8.GetBytes(message.ToString(Formatting.None) + "\n"));
                }
                catch (InvalidOperationException)
                {
                    // closed meanwhile
                }
            }

            private void Failed(string siteId)
            {
                if (siteId == _siteId)
                {
                    _received.CompleteAdding();
                }
            }
        }
    }
}
