  /*
   * Exception for a canceled analysis; handlers catching OperationCanceledException also catch it.
   */
  using System;

  public class AnalysisCanceledException : OperationCanceledException
  {
    public AnalysisCanceledException()
    {
    }
  }
