namespace xDataService.Interfaces
{
}
