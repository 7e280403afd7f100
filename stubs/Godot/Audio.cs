// A plain stand-in for the Godot engine: audio streams and the stream player. Nothing is heard; playing,
// position and volume are plain values, and a stream stops by itself once its length has played.
using System;
using System.Diagnostics;

namespace Godot
{
    public class AudioStream : Resource
    {
        public new class MethodName : Resource.MethodName
        {
        }

        public new class SignalName : Resource.SignalName
        {
        }

        public double GetLength() => StandInLength();

        internal virtual double StandInLength() => 0;

        internal virtual bool StandInLoops => false;
    }

    public class AudioStreamWav : AudioStream
    {
        public new class MethodName : AudioStream.MethodName
        {
        }

        public new class SignalName : AudioStream.SignalName
        {
        }

        public enum LoopModeEnum : long
        {
            Disabled = 0,
            Forward = 1,
            Pingpong = 2,
            Backward = 3
        }

        /// <summary>Sample frames of sound data (silent here; taken from the WAV file when it exists).</summary>
        internal long StandInFrames;

        public LoopModeEnum LoopMode { get; set; } = LoopModeEnum.Disabled;
        public int LoopBegin { get; set; }
        public int LoopEnd { get; set; }
        public int MixRate { get; set; } = 44100;

        internal override double StandInLength() => MixRate > 0 ? (double)StandInFrames / MixRate : 0;

        internal override bool StandInLoops => LoopMode != LoopModeEnum.Disabled;
    }

    public class AudioStreamPlayer : Node
    {
        public new class MethodName : Node.MethodName
        {
        }

        public new class SignalName : Node.SignalName
        {
        }

        private readonly Stopwatch _clock = new Stopwatch();
        private float _from;
        private bool _playing;

        public AudioStream Stream { get; set; }
        public float VolumeDb { get; set; }
        public float PitchScale { get; set; } = 1.0f;
        public StringName Bus { get; set; } = "Master";

        /// <summary>True from Play until Stop, or until a stream that doesn't loop has played its length
        /// (at least one frame).</summary>
        public bool Playing
        {
            get
            {
                if (_playing && Stream != null && !Stream.StandInLoops)
                {
                    double length = Stream.GetLength();
                    if (_from + Elapsed() >= Math.Max(length, 1.0 / 60.0))
                        _playing = false;
                }
                return _playing;
            }
            set
            {
                if (value)
                    Play();
                else
                    Stop();
            }
        }

        public void Play(float fromPosition = 0.0f)
        {
            if (Stream == null)
                return;
            if (!IsInsideTree())
            {
                GD.PushError("Playback can only happen when a node is inside the scene tree.");
                return;
            }
            _from = fromPosition;
            _playing = true;
            _clock.Restart();
        }

        public void Stop()
        {
            _playing = false;
            _clock.Reset();
        }

        /// <summary>Seconds into the stream (wrapping for a looping stream), 0 when stopped.</summary>
        public float GetPlaybackPosition()
        {
            if (!Playing)
                return 0f;
            double position = _from + Elapsed();
            double length = Stream.GetLength();
            if (length > 0)
                position = Stream.StandInLoops ? position % length : Math.Min(position, length);
            return (float)position;
        }

        private double Elapsed() => _clock.Elapsed.TotalSeconds * PitchScale;
    }
}
