namespace DravidorLibUsbDotNet
{
}
