using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>Each test runs in a new world of the start, with the plug-in loaded.</summary>
    public abstract class WorldTest : IDisposable
    {
        protected readonly StringWriter log = new();
        protected readonly World world;

        protected WorldTest()
        {
            Console.SetOut(log);
            world = new World();
        }

        public void Dispose() { world.Dispose(); }

        /// <summary>Opens the merchant and runs a frame, as the start does after a command.</summary>
        protected string[] Open()
        {
            world.Shop.Talk();
            MonoBehaviour.RunFrame();
            return world.Offers;
        }

        /// <summary>An id as the ledger writes it: its length, then one int a character.</summary>
        protected static IEnumerable<int> Id(string id) { return id.Select(c => (int)c).Prepend(id.Length); }

        protected static List<int> Ints(params object[] parts)
        {
            return parts.SelectMany(part => part as IEnumerable<int> ?? new[] { (int)part }).ToList();
        }
    }
}
