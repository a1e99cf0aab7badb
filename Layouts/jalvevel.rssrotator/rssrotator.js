// Rotates the feed items that the RSS rotator web parts render, with the jQuery Cycle plugin.

// The plain web part: the container's items are the slides.
function CycleRssFeed(containerId, delay, timeout, speed, effect) {
    $('#' + containerId).cycle({ fx: effect, delay: delay, timeout: timeout, speed: speed });
}

// The SharePoint web part: the container holds the XSLT's output, whose first element holds the slides.
function WCCycleRssFeed(containerId, delay, timeout, speed, effect) {
    $('#' + containerId).children('div').first().cycle({ fx: effect, delay: delay, timeout: timeout, speed: speed });
}
