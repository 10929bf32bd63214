  /*
   * Pairs an ID string with a version string; the constructor stores both unchecked.
   */
  namespace VisualGDB.Common_GUI
  {
    public struct IDAndVersion
    {
      public string ID;
      public string Version;

      public IDAndVersion(string id, string version)
      {
        this.ID = id;
        this.Version = version;
      }
    }
  }
