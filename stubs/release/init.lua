dofile("modules/game_start/start.lua")
