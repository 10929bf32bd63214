using Microsoft.VisualStudio.Shell;

namespace VisualGDB
{
}
