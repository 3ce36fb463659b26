using Norvinix.Dto;

namespace Norvinix
{
}
