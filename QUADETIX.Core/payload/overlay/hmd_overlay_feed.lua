-- STAND-IN for the mod's feed script, run by DCS World's export environment; the real script is
-- not rebuilt here. It holds the settings the tray rewrites (LuaMerge.ApplySetting) and that the
-- diagnostics bundle reads back.
local SCAN_CONTACTS = false
local DIAG = false
local TID_BIND = false

local function log_line(text)
    if log and log.write then log.write('QUADETIX_OVERLAY', log.INFO, text) end
end

log_line('feed loaded: scan=' .. tostring(SCAN_CONTACTS) .. ' diag=' .. tostring(DIAG) .. ' tid=' .. tostring(TID_BIND))
