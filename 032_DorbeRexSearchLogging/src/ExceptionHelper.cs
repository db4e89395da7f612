/*
 * Flattens an exception tree into a list of messages, depth first. Aggregate exceptions contribute
 * only what their inner exceptions contribute, and any other exception adds its own message and
 * then its inner chain.
 */
using System;
using System.Collections.Generic;

namespace DorbeRex.Search.Logging
{
  public static class ExceptionHelper
  {
    public static IEnumerable<string> GetAllErrorMessages(Exception ex)
    {
      var errorMessages = new List<string>();
      GetErrorMessages(ex, errorMessages);
      return errorMessages;
    }

    private static void GetErrorMessages(Exception ex, List<string> errorMessages)
    {
      // Guard against aggregate exception
      if (ex as AggregateException != null)
      {
        foreach (var innerEx in (ex as AggregateException).InnerExceptions)
        {
          GetErrorMessages(innerEx, errorMessages);
        }

        // The aggregate's own message is skipped, so an aggregate of two plain exceptions yields
        // exactly two messages.
        return;
      }

      errorMessages.Add(ex.Message);
      if (ex.InnerException != null)
      {
        GetErrorMessages(ex.InnerException, errorMessages);
      }
    }
  }
}
