namespace Analyzer
{
    /// <summary>
    /// Brings a platform's Wi-Fi numbers onto the report's scales: RSS as signal quality from 0 to
    /// 100, and the channel number. The base class passes values through.
    /// </summary>
    public class Platformisms
    {
        public virtual int TranslateRss(int rss)
        {
            return rss;
        }

        public virtual int TranslateChannel(int channel)
        {
            return channel;
        }

        // 2.4 GHz channels 1 to 13 lie 5 MHz apart from 2412 MHz, channel 14 at 2484 MHz; 5 GHz
        // channels are numbered in 5 MHz steps from 5000 MHz. Other frequencies give 0.
        protected static int ChannelOfMHz(int mhz)
        {
            if (mhz == 2484) return 14;
            if (mhz >= 2412 && mhz <= 2472) return (mhz - 2407) / 5;
            if (mhz >= 5000 && mhz <= 5900) return (mhz - 5000) / 5;
            return 0;
        }
    }

    /// <summary>
    /// Windows reports the signal quality in percent and frequencies in kHz.
    /// </summary>
    public class WindowsPlatformisms : Platformisms
    {
        public override int TranslateChannel(int channel)
        {
            return ChannelOfMHz(channel / 1000);
        }
    }

    /// <summary>
    /// Android reports the signal in dBm and frequencies in MHz. Quality runs linearly from 0 at
    /// -100 dBm to 100 at -50 dBm.
    /// </summary>
    public class AndroidPlatformisms : Platformisms
    {
        public override int TranslateRss(int rss)
        {
            int quality = 2 * (rss + 100);
            return quality < 0 ? 0 : (quality > 100 ? 100 : quality);
        }

        public override int TranslateChannel(int channel)
        {
            return ChannelOfMHz(channel);
        }
    }
}
