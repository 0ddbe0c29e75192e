/*
 * Once the unit connection is established, queries it in turn for system info, video port
 * statistics and network adapter info, keeping each reply string in a property. All three commands
 * share one responseMsg, so once a reply is not OK the later queries are skipped. The final debug
 * message is logged either way.
 */
namespace GarvoNo.Sdk.Configuration
{
  using System.Collections.Generic;
  using Microsoft.Ccr.Core;
  using UnitDriverBase;

  internal sealed class VideoEquipementController : ControllerBase
  {
    #region Constructors

    public VideoEquipementController(DispatcherQueue dispatcherQueue)
      : base("VideoEquipementController", 4001, dispatcherQueue, false)
    {
    }

    #endregion

    #region Public Properties

    public string SystemInfo { get; private set; }

    public string VideoPortStats { get; private set; }

    public string NetworkAdapterInfos { get; private set; }

    #endregion

    #region Methods

    protected override IEnumerator<ITask> OnConnected(ResponseMsg responseMsg)
    {
      FireOnDebugInfo("Getting unit system info...");
      // Yielding the IterativeTask suspends this iterator until the send-receive exchange
      // finishes, so responseMsg is checked only after the reply.
      yield return
          (new IterativeTask(
              () => ProtocolClient.SendReceiveCommand(
                  Protocol.GetSystemInfosCommand, SetSystemInfo, responseMsg)));

      if (responseMsg.IsOk())
      {
        FireOnDebugInfo("Getting video ports info...");

        yield return
            (new IterativeTask(
                () => ProtocolClient.SendReceiveCommand(
                    Protocol.ReadVideoPortsStatsCommand, SetVideoPortStats, responseMsg)));
      }

      if (responseMsg.IsOk())
      {
        FireOnDebugInfo("Getting network adapter info...");
        yield return
            (new IterativeTask(
                () => ProtocolClient.SendReceiveCommand(
                    Protocol.NetworkAdapterInfosCommand, SetNetworkAdapterInfos, responseMsg)));
      }
      FireOnDebugInfo("Connection completed.");
    }

    /// <summary>
    /// Callbacks passed to SendReceiveCommand; they store the raw reply text with no parsing.
    /// </summary>
    private void SetNetworkAdapterInfos(string s)
    {
      NetworkAdapterInfos = s;
    }

    private void SetSystemInfo(string s)
    {
      SystemInfo = s;
    }

    private void SetVideoPortStats(string s)
    {
      VideoPortStats = s;
    }

    #endregion
  }
}
