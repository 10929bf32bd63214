/*
 * Classifies Vitis properties by value shape: simple, list, path list, Arglist, enum or relative
 * path.
 */
using System;
using System.Collections.Generic;

namespace VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.PropertyEngine
{
    enum VitisPropertyType
    {
        Simple,
        List,
        PathList,
        Arglist,
        Enum,
        RelPath,
    }
}
