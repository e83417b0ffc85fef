using BrideZa.Services;
using Xunit;

namespace DrasaRo.Tests;

public class NmeaDecoderTests
{
    static string WithChecksum(string body)
    {
        byte sum = 0;
        foreach (var c in body.Substring(1)) sum ^= (byte)c;
        return $"{body}*{sum:X2}";
    }

    [Fact]
    public void DbtGivesDepthInEachUnit()
    {
        var msg = new NmeaDecoder().DecodeMessage(WithChecksum("$SDDBT,32.8,f,10.0,M,5.5,F")) as NmeaDecoder.DbtMessage;

        Assert.NotNull(msg);
        Assert.Equal(32.8, msg.DepthFeet);
        Assert.Equal(10.0, msg.DepthMeters);
        Assert.Equal(5.5, msg.DepthFathoms);
    }

    [Fact]
    public void WrongChecksumOrUnknownTypeGivesNull()
    {
        var decoder = new NmeaDecoder();
        Assert.Null(decoder.DecodeMessage("$SDDBT,32.8,f,10.0,M,5.5,F*00"));
        Assert.Null(decoder.DecodeMessage(WithChecksum("$GPXYZ,1,2")));
        Assert.Null(decoder.DecodeMessage("SDDBT,32.8,f,10.0,M,5.5,F"));
    }
}
