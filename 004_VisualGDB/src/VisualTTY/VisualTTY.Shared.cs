namespace VisualTTY
{
}
