namespace ObnoTec
{
}
