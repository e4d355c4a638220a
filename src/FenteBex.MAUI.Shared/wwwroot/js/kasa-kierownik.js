// Tryb kierownika kasy: przewija pasek zakładek tak, żeby aktywna była widoczna.
export function showActive(element) {
    if (element && element.scrollIntoView) element.scrollIntoView({ block: "nearest", inline: "center", behavior: "smooth" });
}
