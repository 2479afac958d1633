// A namespace that a using directive names and that no built file declares any more: its two files
// (ObteVio2024/LeftOut/Aldalin/LeafShadingCommand.cs and ObteVio2024/LeftOut/Aldalin/ShadeSimBackendLine.cs) are repeats left out of
// the build, and GroundMountGradingStepPanel, which imports it, uses nothing from it. Declared empty
// so that using line stays valid as written.

namespace ObteVio.Aldalin { }
