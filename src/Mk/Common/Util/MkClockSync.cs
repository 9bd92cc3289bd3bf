using System;

namespace Mk.Common.Util
{
    /// <summary>
    /// The render clock: it starts at the lower target on its first update, then advances with time,
    /// held between the lower and upper targets that each update gives.
    /// </summary>
    public class MkClockSync
    {
        private readonly MkSamplerInt bufferHistory;
        private bool started;
        private long tRender;
        private long tNowPrior;

        /// <summary>
        /// MinBufferMs looks back historySeconds at frameRate updates a second.
        /// </summary>
        public MkClockSync(float historySeconds, float frameRate)
        {
            bufferHistory = new MkSamplerInt(Math.Max(1, (int)(historySeconds * frameRate)));
        }

        public long TRenderStartGame { get; private set; }

        public int BufferMs { get; private set; }

        public int MinBufferMs => bufferHistory.Min;

        public long Update(long tNow, long tMin, long tMax, bool reset)
        {
            if (!started || reset)
            {
                tRender = tMin;
                if (!started)
                {
                    TRenderStartGame = tRender;
                    started = true;
                }
            }
            else
            {
                tRender += tNow - tNowPrior;
            }
            tNowPrior = tNow;
            tRender = Math.Max(tMin, Math.Min(tMax, tRender));
            BufferMs = (int)(tMax - tRender);
            bufferHistory.Add(BufferMs);
            return tRender;
        }
    }
}
