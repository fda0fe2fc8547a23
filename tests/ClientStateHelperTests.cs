/*
 * Every client state must survive a round trip through its string form and through its integer
 * form.
 */
using System;
using EltaTo.SNEBS;
using Xunit;

namespace EltaTo.SNEBS.Tests
{
    public class ClientStateHelperTests
    {
        [Fact]
        public void ConvertsStatesAndFallsBackToStopped()
        {
            foreach (SNEBSClientState state in Enum.GetValues(typeof(SNEBSClientState)))
            {
                Assert.Equal(state, SNEBSClientStateHelper.Parse(SNEBSClientStateHelper.ToString(state)));
                Assert.Equal(state, SNEBSClientStateHelper.Parse(SNEBSClientStateHelper.ToInteger(state)));
            }
            Assert.Equal(SNEBSClientState.Running, SNEBSClientStateHelper.Parse("running"));
            // Lower-case "running" still parses to Running, while unknown text, null and an
            // unknown integer all fall back to Stopped.
            Assert.Equal(SNEBSClientState.Stopped, SNEBSClientStateHelper.Parse("flying"));
            Assert.Equal(SNEBSClientState.Stopped, SNEBSClientStateHelper.Parse((string)null));
            Assert.Equal(SNEBSClientState.Stopped, SNEBSClientStateHelper.Parse(42));
        }
    }
}
