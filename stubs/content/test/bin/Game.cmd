@echo off
rem Stand-in for the game, so that Play has something to start. Not the real game.
echo The game of the Test server started (stand-in).
pause
