// Stand-in for Unity's Playables API: graphs of playables that keep real times, speeds, connections and weights; Evaluate(dt) advances times from the outputs down (graphs advance only by Evaluate: every graph here is Manual). Nothing moves bones (clips are blank).
using System.Collections.Generic;

namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode { Manual }

    // The shared state behind the playable structs.
    public sealed class PlayableHandle
    {
        internal bool valid = true;
        internal double time, speed = 1;
        internal readonly List<PlayableHandle> inputs = new List<PlayableHandle>();
        internal readonly List<float> weights = new List<float>();
        internal AnimationClip clip;

        internal void Advance(double dt)
        {
            time += dt * speed;
            foreach (var input in inputs) input?.Advance(dt * speed);
        }
    }

    public sealed class PlayableOutputHandle
    {
        internal PlayableHandle source;
    }

    public interface IPlayable { PlayableHandle GetHandle(); }
    public interface IPlayableOutput { PlayableOutputHandle GetHandle(); }

    public struct Playable : IPlayable
    {
        internal PlayableHandle handle;
        public static Playable Null => default;
        public PlayableHandle GetHandle() => handle;
    }

    public struct PlayableOutput : IPlayableOutput
    {
        internal PlayableOutputHandle handle;
        public PlayableOutputHandle GetHandle() => handle;
    }

    public struct PlayableGraph
    {
        sealed class Data
        {
            public bool valid = true;
            public readonly List<PlayableHandle> nodes = new List<PlayableHandle>();
            public readonly List<PlayableOutputHandle> outputs = new List<PlayableOutputHandle>();
        }
        Data data;

        public static PlayableGraph Create(string name) => new PlayableGraph { data = new Data() };
        public bool IsValid() => data != null && data.valid;
        public void SetTimeUpdateMode(DirectorUpdateMode value) { }
        public void Play() { }
        public PlayableOutput GetOutput(int index) => new PlayableOutput { handle = data.outputs[index] };

        internal PlayableHandle Add(int inputCount, AnimationClip clip = null)
        {
            var node = new PlayableHandle { clip = clip };
            for (int i = 0; i < inputCount; i++) { node.inputs.Add(null); node.weights.Add(0); }
            data.nodes.Add(node);
            return node;
        }
        internal PlayableOutputHandle AddOutput()
        {
            var output = new PlayableOutputHandle();
            data.outputs.Add(output);
            return output;
        }

        /// <summary>
        /// The source output port is ignored and a filled input port is simply overwritten, with
        /// true returned every time, whereas Unity refuses to connect to a port that is already in
        /// use.
        /// </summary>
        public bool Connect<U, V>(U source, int sourceOutputPort, V destination, int destinationInputPort) where U : struct, IPlayable where V : struct, IPlayable
        {
            destination.GetHandle().inputs[destinationInputPort] = source.GetHandle();
            return true;
        }
        public void Disconnect<U>(U input, int inputPort) where U : struct, IPlayable => input.GetHandle().inputs[inputPort] = null;

        public void DestroyPlayable<U>(U playable) where U : struct, IPlayable
        {
            var node = playable.GetHandle();
            node.valid = false;
            data.nodes.Remove(node);
            foreach (var other in data.nodes) for (int i = 0; i < other.inputs.Count; i++) if (other.inputs[i] == node) other.inputs[i] = null;
            foreach (var output in data.outputs) if (output.source == node) output.source = null;
        }

        public void Destroy()
        {
            data.valid = false;
            foreach (var node in data.nodes) node.valid = false;
        }

        public void Evaluate(float deltaTime = 0)
        {
            foreach (var output in data.outputs) output.source?.Advance(deltaTime);
        }
    }

    public static class PlayableExtensions
    {
        public static bool IsValid<U>(this U playable) where U : struct, IPlayable => playable.GetHandle() != null && playable.GetHandle().valid;
        /// <summary>
        /// These accessors check no validity, so a destroyed playable still reads and writes its
        /// time and speed, where Unity rejects an invalid handle.
        /// </summary>
        public static double GetTime<U>(this U playable) where U : struct, IPlayable => playable.GetHandle().time;
        public static void SetTime<U>(this U playable, double value) where U : struct, IPlayable => playable.GetHandle().time = value;
        public static double GetSpeed<U>(this U playable) where U : struct, IPlayable => playable.GetHandle().speed;
        public static void SetSpeed<U>(this U playable, double value) where U : struct, IPlayable => playable.GetHandle().speed = value;
        // A duration only marks a playable done; nothing here asks.
        public static void SetDuration<U>(this U playable, double value) where U : struct, IPlayable { }
        public static float GetInputWeight<U>(this U playable, int inputIndex) where U : struct, IPlayable => playable.GetHandle().weights[inputIndex];
        public static void SetInputWeight<U>(this U playable, int inputIndex, float weight) where U : struct, IPlayable => playable.GetHandle().weights[inputIndex] = weight;
    }

    public static class PlayableOutputExtensions
    {
        public static void SetSourcePlayable<U, V>(this U output, V value) where U : struct, IPlayableOutput where V : struct, IPlayable => output.GetHandle().source = value.GetHandle();
    }
}

namespace UnityEngine.Animations
{
    using UnityEngine.Playables;

    public struct AnimationClipPlayable : IPlayable
    {
        PlayableHandle handle;
        public PlayableHandle GetHandle() => handle;
        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip) => new AnimationClipPlayable { handle = graph.Add(0, clip) };
        public AnimationClip GetAnimationClip() => handle.clip;
        public void SetApplyFootIK(bool value) { }
        public void SetApplyPlayableIK(bool value) { }
    }

    public struct AnimationMixerPlayable : IPlayable
    {
        PlayableHandle handle;
        public PlayableHandle GetHandle() => handle;
        public static AnimationMixerPlayable Create(PlayableGraph graph, int inputCount) => new AnimationMixerPlayable { handle = graph.Add(inputCount) };
    }

    public struct AnimationLayerMixerPlayable : IPlayable
    {
        PlayableHandle handle;
        public PlayableHandle GetHandle() => handle;
        public static AnimationLayerMixerPlayable Create(PlayableGraph graph, int inputCount) => new AnimationLayerMixerPlayable { handle = graph.Add(inputCount) };
        // Masks select the bones a layer moves; the blank clips move none.
        public void SetLayerMaskFromAvatarMask(uint layerIndex, AvatarMask mask) { }
    }

    public struct AnimationPlayableOutput : IPlayableOutput
    {
        PlayableOutputHandle handle;
        public PlayableOutputHandle GetHandle() => handle;
        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target) => new AnimationPlayableOutput { handle = graph.AddOutput() };
    }
}
