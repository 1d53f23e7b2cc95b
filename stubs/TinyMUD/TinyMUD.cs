// Stand-in for TinyMUD: the idle loop, Async steps and coroutines, WWW downloads and byte helpers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using UnityEngine;

namespace TinyMUD
{
    public static class Loop
    {
        private static readonly Queue<Action> actions = new Queue<Action>();
        private static GameObject runner;

        // Runs the action on a later frame.
        public static void Idle(Action action)
        {
            if (runner == null)
            {
                runner = new GameObject("[Loop]");
                runner.AddComponent<Runner>();
            }
            actions.Enqueue(action);
        }

        private class Runner : MonoBehaviour
        {
            private void Update()
            {
                for (var count = actions.Count; count > 0; --count)
                    actions.Dequeue()();
            }
        }
    }

    public sealed class Async
    {
        private bool done;
        private Action next;

        // Completes when start calls the callback it is handed.
        public static Async Create(Action<Action> start)
        {
            var async = new Async();
            start(async.Complete);
            return async;
        }

        // Steps through the routine, going on each time the Async it yielded completes.
        public static Async Create(IEnumerable<Async> routine)
        {
            var async = new Async();
            async.Step(routine.GetEnumerator());
            return async;
        }

        private void Step(IEnumerator<Async> routine)
        {
            while (routine.MoveNext())
            {
                var current = routine.Current;
                if (current != null && !current.done)
                {
                    current.next += delegate { Step(routine); };
                    return;
                }
            }
            Complete();
        }

        private void Complete()
        {
            if (done) return;
            done = true;
            if (next != null) next();
        }
    }

    public static class WWW
    {
        private static readonly HttpClient client = new HttpClient();

        public static string Error { get; private set; }
        public static byte[] Content { get; private set; }

        // Fetches an http:// or file:// url; the result is set on a later frame, just before it completes.
        public static Async Get(string url)
        {
            byte[] content = null;
            string error = null;
            try
            {
                var uri = new Uri(url);
                if (uri.IsFile)
                {
                    content = File.ReadAllBytes(uri.LocalPath);
                }
                else
                {
                    var response = client.GetAsync(uri).GetAwaiter().GetResult();
                    if (response.IsSuccessStatusCode)
                        content = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                    else
                        error = string.Format("{0} {1}", (int)response.StatusCode, response.ReasonPhrase);
                }
            }
            catch (Exception e)
            {
                error = e.Message;
            }
            return Async.Create(delegate (Action callback)
            {
                Loop.Idle(delegate
                {
                    Error = error;
                    Content = content;
                    callback();
                });
            });
        }
    }

    public static class Extensions
    {
        public static string ToBase64(this byte[] bytes)
        {
            return Convert.ToBase64String(bytes);
        }

        public static byte[] FromBase64(this string text)
        {
            return Convert.FromBase64String(text);
        }

        public static string FromBytes(this byte[] bytes)
        {
            return Encoding.UTF8.GetString(bytes);
        }
    }
}
