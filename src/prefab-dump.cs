namespace QUAVEVIO
{
}
