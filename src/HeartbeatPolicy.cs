/*
 * Classifies each monitoring tick from timing gaps, a power signal and send/acknowledge sequence
 * numbers, with all state kept in the instance between Evaluate calls. A large gap, a badly
 * negative gap or a power signal resets state and starts post-wake mode. An acknowledgement new
 * enough clears any hang. Otherwise hung time grows and produces a one-time kill, periodic
 * warnings or waiting.
 */
using System;

namespace LormeLio
{
    internal readonly struct HeartbeatDecision
    {
        internal HeartbeatAction Action { get; }
        internal int GapSeconds { get; }
        internal int HungSeconds { get; }
        internal bool PostWake { get; }
        internal HeartbeatDecision(HeartbeatAction action, int gapSeconds, int hungSeconds, bool postWake)
        {
            Action = action;
            GapSeconds = gapSeconds;
            HungSeconds = hungSeconds;
            PostWake = postWake;
        }
    }

    /// <summary>
    /// Pure decision logic for renderer liveness (no I/O).
    /// Sustained hang: post-wake 25s kill, awake 60s kill (no fixed warn-only ceiling).
    /// </summary>
    internal sealed class HeartbeatPolicy
    {
        internal const double SleepGapSec = 10.0;
        internal const double WarnAfterSec = 15.0;
        internal const double RepeatWarnSec = 60.0;
        internal const double KillAwakeSec = 60.0;
        internal const double KillPostWakeSec = 25.0;

        /// <summary>
        /// Starts at 1, so the first acknowledgement of 1 or more counts as a reply.
        /// </summary>
        private long _requiredAckSeq = 1;
        private double _hungAwakeSec;
        private bool _postWakeMode;
        private bool _reportedHang;
        private double _lastWarnAtSec;
        private bool _exitArmed;

        internal bool WasHangReported { get { return _reportedHang; } }
        internal bool IsPostWakeMode { get { return _postWakeMode; } }
        internal double HungAwakeSeconds { get { return _hungAwakeSec; } }

        internal HeartbeatDecision Evaluate(double interLoopGapSec, double sleepStepSec, bool powerSignal, long sentSeq, long ackSeq)
        {
            // Gaps below -1 are treated like a sleep and reset state.
            bool badTick = interLoopGapSec < -1.0 || sleepStepSec < -1.0;
            double displayGapSec = Math.Max(0.0, interLoopGapSec) + Math.Max(0.0, sleepStepSec);

            if (powerSignal || badTick || sleepStepSec > SleepGapSec || interLoopGapSec > SleepGapSec)
            {
                _hungAwakeSec = 0.0;
                _postWakeMode = true;
                _reportedHang = false;
                _lastWarnAtSec = 0.0;
                _exitArmed = false;
                // Only acknowledgements for sends after this reset can clear the hang.
                _requiredAckSeq = sentSeq + 1;
                return new HeartbeatDecision(HeartbeatAction.SleepReset, (int)Math.Round(displayGapSec), 0, true);
            }

            if (ackSeq >= _requiredAckSeq)
            {
                bool hadHang = _reportedHang;
                _hungAwakeSec = 0.0;
                _postWakeMode = false;
                _reportedHang = false;
                _lastWarnAtSec = 0.0;
                _exitArmed = false;
                _requiredAckSeq = sentSeq + 1;
                // HungSeconds of -1 signals recovery from a hang that was already reported.
                return new HeartbeatDecision(HeartbeatAction.Ok, 0, hadHang ? -1 : 0, false);
            }

            // Steps above SleepGapSec already returned above, so only zero or negative steps fall
            // back to 5 seconds.
            double inc = sleepStepSec > 0.0 && sleepStepSec <= SleepGapSec ? sleepStepSec : 5.0;
            _hungAwakeSec += inc;
            int displayHung = (int)Math.Round(_hungAwakeSec);
            double killSec = _postWakeMode ? KillPostWakeSec : KillAwakeSec;

            // _exitArmed limits KillHung to once per hang episode. In post-wake mode with 5-second
            // steps, the fifth tick reaches 25 and kills.
            if (!_exitArmed && _hungAwakeSec >= killSec)
            {
                _exitArmed = true;
                return new HeartbeatDecision(HeartbeatAction.KillHung, 0, displayHung, _postWakeMode);
            }

            if (_hungAwakeSec >= WarnAfterSec)
            {
                // Warnings come at 15s and then every 60s more (75, 135). A tick that returns
                // KillHung skips the warning.
                if (!_reportedHang || _hungAwakeSec - _lastWarnAtSec >= RepeatWarnSec)
                {
                    _reportedHang = true;
                    _lastWarnAtSec = _hungAwakeSec;
                    return new HeartbeatDecision(HeartbeatAction.WarnHang, 0, displayHung, _postWakeMode);
                }
            }
            return new HeartbeatDecision(HeartbeatAction.Waiting, 0, displayHung, _postWakeMode);
        }
    }
}
