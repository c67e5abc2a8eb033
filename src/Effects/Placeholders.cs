using System.Threading.Tasks;

namespace RE2DotNet_CC.Effects;
// PLACEHOLDER effect classes: each area moves its classes out into their own files.
