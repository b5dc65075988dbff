using MongoDB.Driver;
using xModels.Base;

namespace xDataService.Interfaces
{

}
