using xModels.Base;

namespace xDataService.Interfaces
{
}
