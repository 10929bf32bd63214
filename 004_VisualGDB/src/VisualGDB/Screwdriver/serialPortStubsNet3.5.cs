using System.IO.Ports;

namespace VisualGDB.Screwdriver
{
}
