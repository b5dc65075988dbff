using xDataService.Db;
using xModels.Base;

namespace xDataService.Interfaces
{

}
