/*
 * Sends storage commands to a unit and, for the two query commands, parses the replies into
 * Sequence objects. Each public method is a CCR iterator that yields one send-receive task,
 * captures the reply text through a lambda and acts only if responseMsg is OK. Queries append to a
 * list owned by the caller, while protect, unprotect and remote copy hand the raw reply to a
 * ResponseCallback. ParseQueryResponse strips the status, splits the reply into key=value entries,
 * checks the trailing size entry and groups the remaining entries five at a time into sequences.
 */
namespace GarvoNo.Sdk.Playback
{
  using System;
  using System.Collections.Generic;
  using Microsoft.Ccr.Core;
  using UnitDriverBase;

  internal sealed class StorageController : ControllerBase
  {
    #region Fields

    /// <summary>
    /// Static counter that gives each instance a distinct name, such as "StorageController 1" and
    /// then "StorageController 2".
    /// </summary>
    private static int m_counter = 1;

    #endregion

    #region Constructors

    public StorageController(DispatcherQueue dispatcherQueue)
        :
        base("StorageController " + (m_counter++), 11001, dispatcherQueue, false)
    {
    }

    #endregion

    #region Public Methods and Operators

    public IEnumerator<ITask> GetProtectedSequences(string inputName, int fps, List<Sequence> sequences, ResponseMsg responseMsg)
    {
      string result = null;

      yield return
          new IterativeTask(
              () => ProtocolClient.SendReceiveCommand(
                  Protocol.GetProtectionQuery(inputName, fps), 
                  s => result = s, 
                  responseMsg));

      if (responseMsg.IsOk())
      {
        // Results are appended, so entries already in the caller's list stay.
        sequences.AddRange(ParseProtectedSequenceQueryResponse(result, inputName));
      }
    }

    public IEnumerator<ITask> ProtectSequence(string source, int fps, DateTime startTime, DateTime stopTime, ResponseCallback responseCallback, ResponseMsg responseMsg)
    {
      string result = null;

      yield return
          new IterativeTask(
              () => ProtocolClient.SendReceiveCommand(
                  Protocol.GetProtectCommand(source, startTime, stopTime, fps), 
                  s => result = s, 
                  responseMsg));

      // Protect, unprotect and remote copy return the reply unparsed; the callback runs only on an
      // OK response.
      if (responseMsg.IsOk())
      {
        responseCallback(result);
      }
    }

    public IEnumerator<ITask> GetSequences(string source, DateTime startTime, DateTime stopTime, List<Sequence> sequences, ResponseMsg responseMsg)
    {
      string result = null;

      yield return
          new IterativeTask(
              () => ProtocolClient.SendReceiveCommand(
                  Protocol.GetSequenceQuery(source, startTime, stopTime), 
                  s => result = s, 
                  responseMsg));

      if (responseMsg.IsOk())
      {
        sequences.AddRange(ParseSequenceQueryResponse(result));
      }
    }

    public IEnumerator<ITask> UnprotectSequence(string source, DateTime startTime, DateTime stopTime, int fps, ResponseCallback responseCallback, ResponseMsg responseMsg)
    {
      string result = null;

      yield return
          new IterativeTask(
              () => ProtocolClient.SendReceiveCommand(
                  Protocol.GetUnProtectCommand(source, startTime, stopTime, fps), 
                  s => result = s, 
                  responseMsg));

      if (responseMsg.IsOk())
      {
        responseCallback(result);
      }
    }

    public IEnumerator<ITask> RemoteCopy(string source, DateTime startTime, DateTime stopTime, int fps, int port, ResponseCallback responseCallback, ResponseMsg responseMsg)
    {
      string result = null;

      // Stop the timer since the remote copy may take a while to complete
      ProtocolClient.StopTimer();

      yield return
          new IterativeTask(
              () => ProtocolClient.SendReceiveCommand(
                  Protocol.GetRemoteCopyCommand(source, startTime, stopTime, fps, port), 
                  s => result = s, 
                  responseMsg));

      // Restarted only after the command task completes, so the timer is off for the whole
      // exchange.
      ProtocolClient.StartTimer();

      if (responseMsg.IsOk())
      {
        responseCallback(result);
      }
    }
    #endregion

    #region Delegates

    public delegate void ResponseCallback(string s);

    #endregion

    #region Methods

    /// <summary>
    /// Splits a key such as "Camera[3]" into "Camera" and 3; without '[' it returns false with an
    /// empty name and -1. A non-numeric index leaves index at 0, as int.TryParse does on failure.
    /// </summary>
    private static bool ExtractIndexedSetting(string key, out string keyValue, out int index)
    {
      int start = key.IndexOf('[');
      if (start == -1)
      {
        keyValue = string.Empty;
        index = -1;
        return false;
      }

      int end = key.IndexOf(']');
      string indexString = key.Substring(start + 1, (end - start) - 1);
      int.TryParse(indexString, out index);

      keyValue = key.Substring(0, start);
      return true;
    }

    private static bool ExtractValues(string[] results, int resultIndex, out string key, out string value)
    {
      // The last group may be cut short, so the trailing size entry and any index past it read as
      // a malformed entry.
      string result = resultIndex < results.Length - 1 ? results[resultIndex] : string.Empty;
      // Only the text between the first and second '=' becomes the value; an entry with no '='
      // returns false.
      string[] parts = result.Split('=');
      if (parts.Length < 2)
      {
        key = string.Empty;
        value = string.Empty;
        return false;
      }
      key = parts[0];
      value = parts[1];
      return true;
    }

    /// <summary>
    /// Drops the first space-delimited token (the status) and splits the rest on ", ". A bare "OK"
    /// with no space throws, because IndexOf returns -1.
    /// </summary>
    private static bool IsResultValid(string resultString, out string[] settings)
    {
      var response = new Response(resultString);
      if (!response.IsOk)
      {
        settings = null;
        return false;
      }

      // For "OK a=1, b=2", Substring keeps " a=1, b=2", Trim drops the leading space and the split
      // gives "a=1" and "b=2".
      var result = resultString.Substring(resultString.IndexOf(' ')).Trim();

      settings = result.Split(
          new[]
              {
                 ", " 
              }, StringSplitOptions.RemoveEmptyEntries);

      return true;
    }

    private List<Sequence> ParseProtectedSequenceQueryResponse(string querySequenceResult, string inputName)
    {
      // Protected queries pass the caller's inputName as source and IsProtected true;
      // ParseSequenceQueryResponse passes an empty name and false, so sources come from the reply.
      return ParseQueryResponse(querySequenceResult, "ProtectedLog_ProtectedLog__size", "Protected sequence query", inputName, true);
    }

    private List<Sequence> ParseQueryResponse(string querySequenceResult, string querySizeField, string queryType, string inputName, bool isProtected)
    {
      string[] settings;
      if (!IsResultValid(querySequenceResult, out settings))
      {
        throw new Exception("Query sequence failed");
      }

      var sequences = new List<Sequence>();
      // The last setting is checked to start with querySizeField, split into exactly two parts on
      // '=' and carry an integer after it.
      string sizeString = settings[settings.Length - 1];
      Guard.Validate(sizeString.StartsWith(querySizeField), 
          queryType + " results returned are invalid.\r\nResponse: " + querySequenceResult, onDebugErrorFromMember);
      string[] size = sizeString.Split('=');
      Guard.Validate(size.Length == 2, queryType + " results returned are invalid\r\nResponse: " + querySequenceResult, onDebugErrorFromMember);
      int seqCount;
      Guard.Validate(int.TryParse(size[1], out seqCount), "Invalid number of sequences returned.", onDebugErrorFromMember);

      // Entries are taken five per sequence: with 11 settings, count is 10 and i runs through 0-4
      // and then 5-9, giving at most two sequences.
      int count = settings.Length - 1;
      for (int i = 0; i < count; )
      {
        var sequence = new Sequence();

        string key;
        string val;
        // When an entry cannot be read, continue abandons the partly filled sequence; i has
        // already moved past that entry, so the next group starts right after it.
        if (!ExtractValues(settings, i++, out key, out val))
        {
          continue;
        }

        SetSequenceData(sequence, key, val);

        if (!ExtractValues(settings, i++, out key, out val))
        {
          continue;
        }

        SetSequenceData(sequence, key, val);

        if (!ExtractValues(settings, i++, out key, out val))
        {
          continue;
        }

        SetSequenceData(sequence, key, val);

        if (!ExtractValues(settings, i++, out key, out val))
        {
          continue;
        }

        SetSequenceData(sequence, key, val);

        if (!ExtractValues(settings, i++, out key, out val))
        {
          continue;
        }

        SetSequenceData(sequence, key, val);

        // A non-empty inputName overrides any SourceName read from the reply.
        if (!string.IsNullOrEmpty(inputName))
        {
          sequence.SourceName = inputName;
        }

        sequence.IsProtected = isProtected;

        // Duplicates, as judged by Sequence's own equality, are added once.
        if (!sequences.Contains(sequence))
        {
          sequences.Add(sequence);
        }
      }
      return sequences;
    }

    private List<Sequence> ParseSequenceQueryResponse(string querySequenceResult)
    {
      return
          ParseQueryResponse(
              querySequenceResult, 
              "StorageSearchResultSet_StorageSearchResultSet__size", "Sequence query", 
              string.Empty, false);
    }

    private static void SetSequenceData(Sequence sequence, string key, string value)
    {
      // The field name is the text after the last '_', so "Result_0_FPS" selects FPS; a key with
      // no '_' is used whole, and unknown names are ignored.
      int separator = key.LastIndexOf('_');
      string fieldName = key.Substring(separator + 1, key.Length - separator - 1);
      switch (fieldName)
      {
        case "DataType":
          // Quotes around text values are trimmed; date fields go through LongValue and
          // LongToDateTime.
          sequence.DataType = value.Trim('"');
          break;

        case "EndDate":
        case "ProtectedEndDate":
          sequence.End = value.LongValue().LongToDateTime();
          break;

        case "FPS":
          sequence.Fps = value.IntValue();
          break;

        case "SourceName":
          sequence.SourceName = value.Trim('"');
          break;

        case "StartDate":
        case "ProtectedStartDate":
          sequence.Start = value.LongValue().LongToDateTime();
          break;
      }
    }

    #endregion
  }
}
