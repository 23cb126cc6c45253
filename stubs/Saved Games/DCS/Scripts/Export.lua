-- STAND-IN for a user's Saved Games\DCS\Scripts\Export.lua, holding another mod's line that the
-- installer must keep.
dofile(lfs.writedir()..[[Scripts\OtherMod\export.lua]])
