/*
 * Names of the footprint texture sets chosen for creatures and players.
 */
namespace Footprints.src.utils
{
/// <summary>
/// Members take implicit values in declaration order, so inserting one shifts the value of every
/// member after it.
/// </summary>
public enum EPrintTexture
{
    bear,
    chicken,
    deer,
    fox,
    elk,
    gazelle,
    goat,
    hare,
    hyena,
    moose,
    pig,
    raccoon,
    sheep,
    wolf,
    bowtorn,
    drifter,
    locust,
    shiver,
    player,
    playerCustom,
    /// <summary>
    /// Chosen by EntityFootprintsBehavior when the texture attribute matches no member.
    /// </summary>
    fallback,
    horse,
    cat,
    // new textures
    playerfox,
    playerkobold,
    playerlupine,
    playeravali,
    playerfeatherbornhuman,
    playerraptori,
    auroch,
    bird,
    duck,
    hedgehog,
    squirrel,
    yak,
    dragon,
    // fairytales animals
    dasyuridae,
    meiolaniidae,
    bovinae,
    diprotodontidae,
    thylacoleonidae,
    vombatidae,
    elephantidae,
    spheniscidae,
    manidae,
    acanthisittidae,
    aegothelidae,
    anatidae,
    apterygidae,
    aptornithidae,
    dinornithidae,
    emeidae,
    megalapterygidae,
    rallidae,
    strigopidae,
    rhinocerotidae,
    casuariidae,
    machairodontinae
}
}
