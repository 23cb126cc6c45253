-- STAND-IN for the mod's mission-load hook, run by DCS World's GUI environment; the real hook is
-- not rebuilt here. On mission load it runs the feed from Saved Games\Scripts.
local hook = {}

function hook.onMissionLoadEnd()
    local ok, err = pcall(dofile, lfs.writedir() .. [[Scripts\hmd_overlay_feed.lua]])
    if not ok then log.write('QUADETIX_OVERLAY', log.ERROR, 'hook: feed failed: ' .. tostring(err)) end
end

DCS.setUserCallbacks(hook)
