/*
 * Keeps the set of plugged-in hardware tokens, keyed by serial, in step with what the hardware
 * providers report. The constructor starts a MonitorThread with itself as the USB callback. On
 * each change it waits a second, collects serials from every hardware provider, drops tokens that
 * are no longer reported and creates a PhysicalToken for each new serial, telling every listener
 * about removals and insertions. Writes to tokens take the locker, as do PluggedTokens and
 * GetPhysicalToken, so those two can run on other threads while a change is applied.
 */
using GARDELIX.CryptoProviders;
using GARDELIX.CryptoProviders.Common;
using System;
using System.Collections.Generic;
using GARDELIX.Data;
using System.Collections.Concurrent;
using Newtonsoft.Json;
using System.Threading;
using System.Linq;

namespace GARDELIX.Tokens
{
    public class TokenManager : IUSBEvent
    {
        MonitorThread monitor;

        Dictionary<string, PhysicalToken> tokens;

        List<ITokenEvent> tokenEventReceivers;

        object locker;

        public List<PhysicalToken> PluggedTokens
        {
            get
            {
                lock (locker)
                {
                    // Returns a snapshot, so later plug or unplug events do not change the
                    // returned list.
                    return new List<PhysicalToken>(this.tokens.Values);
                }
            }
        }

        public TokenManager(ITokenEvent tokenEventReceiver = null)
        {
            this.tokenEventReceivers = new List<ITokenEvent>();

            if (tokenEventReceiver != null) this.tokenEventReceivers.Add(tokenEventReceiver);

            this.tokens = new Dictionary<string, PhysicalToken>();

            this.locker = new object();
            // The thread starts at once, so only the receiver passed to this constructor is in the
            // list before the first scan. Listeners added later may miss the tokens found by that
            // scan.
            this.monitor = new MonitorThread(this);            
        }

        public void DevicesChanged(List<DeviceEnumerator.DeviceInfo> devicesAdded, List<DeviceEnumerator.DeviceInfo> devicesRemoved)
        {
            var newDevices = new Dictionary<string, CryptoProviderType>();

            // устройства определяются минимум за 100-200 милисекунд до завершения загрузки драйверов
            Thread.Sleep(1000);

            foreach (var pair in CryptoRegistry.CryptoProviders)
            {
                if (pair.Value.Hardware)
                {
                    // Тут создаем провайдеры для поиска
                    ICryptoProvider cryptoProvider = CryptoRegistry.GetInstance(pair.Key);
                    if (cryptoProvider != null)
                    {
                        // A serial that two providers report stays with the first one.
                        foreach (string serial in cryptoProvider.Enumerate()) if (!newDevices.ContainsKey(serial)) newDevices.Add(serial, pair.Key);
                    }
                }
            }

            // удаляем неподключенные устройства
            List<string> removedTokens = new List<string>();
            foreach (var pair in tokens)
            {
                if (!newDevices.ContainsKey(pair.Key)) removedTokens.Add(pair.Key);
            }

            foreach (var serial in removedTokens)
            {
                var token = tokens[serial];

                lock (locker)
                {
                    tokens.Remove(serial);
                }

                // Listeners are iterated over a copy, so a callback may add or remove listeners
                // without breaking this loop.
                foreach (var listener in tokenEventReceivers.ToArray()) if (listener != null) listener.TokenRemoved(token);
            }

            // добавляем (и уведомляем)
            foreach (var pair in newDevices)
            {
                // Example: with tokens holding A and B and the providers now reporting B and C, A
                // is removed and reported first, then C is created and reported, and B keeps its
                // existing PhysicalToken.
                if (!tokens.ContainsKey(pair.Key))
                {
                    ICryptoProvider cryptoProvider = CryptoRegistry.GetInstance(pair.Value);
                    if (cryptoProvider != null)
                    {
                        // The PhysicalToken constructor reads the token's metadata and updates the
                        // registry before the token is added to the map or announced.
                        var newToken = new PhysicalToken(cryptoProvider, pair.Key);

                        lock (locker)
                        {
                            tokens.Add(pair.Key, newToken);
                        }

                        foreach (var listener in tokenEventReceivers.ToArray()) if (listener != null) listener.TokenInserted(newToken);
                    }
                    else
                    {
                        Shared.Log($"Неподдерживаемый криптопровайдер {pair.Value}");
                    }
                }
            }
        }        

        public void AddTokenEventListener(ITokenEvent listener)
        {
            // Null and duplicate listeners are ignored.
            if (listener != null && !tokenEventReceivers.Contains(listener)) tokenEventReceivers.Add(listener);
        }

        public void RemoveTokenEventListener(ITokenEvent listener)
        {
            if (listener != null && tokenEventReceivers.Contains(listener)) tokenEventReceivers.Remove(listener);
        }

        public PhysicalToken GetPhysicalToken(string serial)
        {
            lock (locker)
            {
                if (tokens.TryGetValue(serial, out PhysicalToken token)) return token;
            }
            return null;
        }

        public void Stop()
        {
            // Blocks until the monitor thread exits. A DevicesChanged call already running on that
            // thread, including its one-second wait, finishes first.
            this.monitor.Stop();            
        }
    }
    

}
