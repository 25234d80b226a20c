/*
 * Holds the game's services in a type-keyed registry, filled before the first scene loads, and
 * keeps the current game mode. InputService starts before AssetService, and services must be
 * registered here before anything calls GetService.
 */
using System;
using System.Collections.Generic;
using Gashappon.InGame;
using UnityEngine;

namespace Gashappon.General
{
    /// <summary>
    /// This class is used to setup services and manage them before start
    /// </summary>
    public static class Game
    {
        private static Dictionary<Type, IService> _services;

        public static IGameMode GameMode { get; set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Initialize()
        {
            _services = new Dictionary<Type, IService>();
            _services.Add(typeof(InputService), new InputService().Start());
            _services.Add(typeof(AssetService), new AssetService().Start());
        }

        /// <summary>
        /// Lookup uses the exact registered type, so asking for a base type or an interface returns
        /// null.
        /// </summary>
        public static T GetService<T>() where T : class, IService
        {
            if (!_services.TryGetValue(typeof(T), out var service))
            {
                return null;
            }
            return service as T;
        }
    }
}
